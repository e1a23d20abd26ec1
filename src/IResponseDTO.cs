/// <summary>
/// Common outcome shape: a success flag plus an error code and message.
/// </summary>
public interface IResponseDTO
{
    public bool Success { get; set; }
    public int ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
}
