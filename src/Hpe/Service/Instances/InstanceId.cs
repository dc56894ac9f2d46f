using System;

namespace Google.Hpe.Service.Instances;

/// <summary>
/// The protobuf message that names an instance, with the members that make it usable as a value:
/// two ids are equal when their strings are, and an id converts to and from the string that keys
/// the maps of instances.
/// </summary>
public sealed partial class InstanceId
{
    public InstanceId(string id)
        : this()
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
    }

    /// <summary>
    /// The id string, for the places that store or show the id as a string.
    /// </summary>
    public string AsExplicitString() => Id;

    public static implicit operator string(InstanceId id) => id?.Id ?? "";

    public static implicit operator InstanceId(string id) => new(id);

    public static bool operator ==(InstanceId? left, InstanceId? right) => Equals(left, right);

    public static bool operator !=(InstanceId? left, InstanceId? right) => !Equals(left, right);
}
