/*
 * Identity and skip flag shared by every command the queue can hold.
 */
namespace quaritor.Mediation.CommandPattern
{
    public interface ICommand
    {
        public string SubjectId { get; }
        public bool CannotSkip { get; }
    }
}
