/*
 * Result of one command run; Success starts true, so only an explicit false reports a failure.
 */
namespace quaritor.Mediation.CommandPattern
{
    public class CommandResponse : IResponseDTO
    {
        public uint Code;
        public int ErrorCode { get; set; }
        public bool Success { get; set; } = true;
        public string ErrorMessage { get; set; } = null;
    }
}
