using System;

namespace Google.Play.Games.Service.Identity.Api;

/// <summary>
/// A request to the external accounts manager failed.
/// </summary>
public class IdentityException : Exception
{
    public IdentityException(IdentityErrorCode errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public IdentityErrorCode ErrorCode { get; }
}
