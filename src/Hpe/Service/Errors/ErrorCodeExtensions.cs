namespace Google.Hpe.Service.Errors;

/// <summary>
/// Reads optional error codes.
/// </summary>
public static class ErrorCodeExtensions
{
    /// <summary>
    /// Whether <paramref name="errorCode"/> is an error: not null and not <see cref="ErrorType.None"/>.
    /// </summary>
    public static bool IndicatesError(this ErrorCode? errorCode) =>
        errorCode is not null && errorCode.ErrorType != ErrorType.None;
}
