using System;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// The protobuf message that names a PC game library, with the members that make it usable as a
    /// value: two ids are equal when their strings are, and an id converts to and from the string
    /// that keys the maps of PC game libraries.
    /// </summary>
    public sealed partial class PcGameLibraryId
    {
        public PcGameLibraryId(string id)
            : this()
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        public static implicit operator string(PcGameLibraryId id) => id?.Id ?? "";

        public static implicit operator PcGameLibraryId(string id) => new(id);

        public static bool operator ==(PcGameLibraryId? left, PcGameLibraryId? right) => Equals(left, right);

        public static bool operator !=(PcGameLibraryId? left, PcGameLibraryId? right) => !Equals(left, right);
    }
}
