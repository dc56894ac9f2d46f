namespace Google.Play.Games.Metrics;

/// <summary>
/// What failed in the account and credential storage; recorded as the descriptor of its error events.
/// </summary>
public enum AuthBridgeErrorType
{
    /// <summary>No error.</summary>
    Unknown = 0,

    /// <summary>The stored accounts or credentials could not be read or decrypted.</summary>
    ReadCredentialsError = 1,
}
