namespace Google.Hpe.Service.Errors;

/// <summary>
/// An error code: the <see cref="ErrorType"/> that is recorded, and the <see cref="Value"/> that error dialogs
/// show. Where a code is optional, null means no error.
/// </summary>
public sealed record ErrorCode(ErrorType ErrorType)
{
    /// <summary>The code as the user sees it.</summary>
    public string Value => ((int)ErrorType).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
