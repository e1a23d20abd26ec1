/// <summary>
/// Copies the success flag, error code and error message from another response onto this one, and
/// returns it for chaining.
/// </summary>
public static class ResponseDTOExtensions
{
    public static T PropagateErrorFrom<T>(this T responseDto, IResponseDTO sourceDto) where T : IResponseDTO
    {
        responseDto.Success = sourceDto.Success;
        responseDto.ErrorCode = sourceDto.ErrorCode;
        responseDto.ErrorMessage = sourceDto.ErrorMessage;

        return responseDto;
    }
}
