using System;

namespace Google.Play.Games.Service.AndroidUsers.API;

/// <summary>
/// The protobuf message that names an Android user, with the members that make it usable as a
/// value: two tokens are equal when their unique ids are, and a token converts to and from the
/// unique id that keys the maps of Android users.
/// </summary>
public sealed partial class AndroidUserToken
{
    public AndroidUserToken(string uniqueId)
        : this()
    {
        UniqueId = uniqueId ?? throw new ArgumentNullException(nameof(uniqueId));
    }

    /// <summary>
    /// The token of no Android user.
    /// </summary>
    public static AndroidUserToken EmptyToken => new();

    /// <summary>
    /// A token no other Android user has.
    /// </summary>
    public static AndroidUserToken FromNewGuid() => new(Guid.NewGuid().ToString());

    /// <summary>
    /// The unique id, for the places that store or show the token as a string.
    /// </summary>
    public string AsExplicitString() => UniqueId;

    public static implicit operator string(AndroidUserToken token) => token?.UniqueId ?? "";

    public static implicit operator AndroidUserToken(string uniqueId) => new(uniqueId);

    public static bool operator ==(AndroidUserToken? left, AndroidUserToken? right) => Equals(left, right);

    public static bool operator !=(AndroidUserToken? left, AndroidUserToken? right) => !Equals(left, right);
}
