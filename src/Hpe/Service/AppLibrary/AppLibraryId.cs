using System;
using Google.Protobuf;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// The protobuf message that names an Android game library, with the members that make it usable
    /// as a value: two ids are equal when their strings are, and an id converts to and from the string
    /// that keys the maps of game libraries.
    /// </summary>
    public sealed partial class AppLibraryId
    {
        private const string AndroidAppLibraryIdFieldName = "android_app_library_id";

        public AppLibraryId(string id)
            : this()
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        /// <summary>
        /// The id of the library that belongs to the given Android user. Dangerous because it only
        /// holds for users other than the system user, whose library is
        /// <see cref="AppLibraryModuleState.SysUserLibraryId"/>.
        /// </summary>
        public static AppLibraryId DangerousFromAndroidUserToken(Google.Play.Games.Service.AndroidUsers.API.AndroidUserToken token) =>
            new(token.UniqueId);

        /// <summary>
        /// The library a request names in its android_app_library_id field; a request that names
        /// none is for the system user's library.
        /// </summary>
        public static AppLibraryId FromRequest(IMessage? request)
        {
            var field = request?.Descriptor.FindFieldByName(AndroidAppLibraryIdFieldName);
            var id = field?.Accessor.GetValue(request) as string;
            return string.IsNullOrEmpty(id) ? AppLibraryModuleState.SysUserLibraryId : new AppLibraryId(id);
        }

        /// <summary>
        /// The id string, for the places that store or send the id as a string.
        /// </summary>
        public string AsExplicitString() => Id;

        public static implicit operator string(AppLibraryId id) => id?.Id ?? "";

        public static implicit operator AppLibraryId(string id) => new(id);

        public static bool operator ==(AppLibraryId? left, AppLibraryId? right) => Equals(left, right);

        public static bool operator !=(AppLibraryId? left, AppLibraryId? right) => !Equals(left, right);
    }
}
