using System;
using System.Threading.Tasks;

namespace quaritor.Mediation.CommandPattern
{
    /// <summary>
    /// A simple command where the Execute is an async method
    /// </summary>
    public class CommandAsync : ICommand
    {
        public string SubjectId { get; private set; }
        public Func<Task> CommandAction { get; private set; }
        public bool CannotSkip { get; private set; }
        
        /// <summary>
        /// cantSkip set to true keeps a priority insert from being placed ahead of this command
        /// while it waits in the queue.
        /// </summary>
        public CommandAsync(string actionId, Func<Task> commandAction, bool cantSkip)
        {
            SubjectId = actionId;
            CommandAction = commandAction;
            CannotSkip = cantSkip;
        }
    }
}
