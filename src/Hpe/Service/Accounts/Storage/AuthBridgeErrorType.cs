namespace Google.Hpe.Service.Accounts.Storage;

/// <summary>
/// What failed when the stored credentials were read; recorded as the error descriptor.
/// </summary>
public enum AuthBridgeErrorType
{
    Unknown = 0,
    ReadCredentialsError = 1,
}
