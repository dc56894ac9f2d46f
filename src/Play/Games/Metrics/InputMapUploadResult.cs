namespace Google.Play.Games.Metrics;

/// <summary>
/// Why a changed game controls layout was not uploaded, recorded as the descriptor of the game
/// control upload request event; a successful upload is its own event.
/// </summary>
public enum InputMapUploadResult
{
    /// <summary>Not set.</summary>
    Unspecified = 0,

    /// <summary>The Android user had no signed-in account to upload with.</summary>
    ErrorNotLoggedIn = 1,

    /// <summary>The upload request completed but reported failure.</summary>
    ErrorFailedRequest = 2,

    /// <summary>The upload did not complete in time, or failed unexpectedly.</summary>
    ErrorTimeout = 3,

    /// <summary>The account's signed-in scope ended during the upload.</summary>
    ErrorInvalidatedScope = 4,
}
