namespace Google.Hpe.Service.Errors;

/// <summary>
/// An error code: the <see cref="ErrorType"/> that is recorded, and the <see cref="Value"/> that error dialogs
/// show. The default code (<see cref="ErrorType.None"/>) means no error.
/// </summary>
public readonly record struct ErrorCode(ErrorType ErrorType)
{
    /// <summary>The code as the user sees it.</summary>
    public string Value => ((int)ErrorType).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
