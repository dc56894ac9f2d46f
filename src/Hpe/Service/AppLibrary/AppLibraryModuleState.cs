using System.Linq;

namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// State of the app library module: the PC games and the Android game library of each user.
    /// </summary>
    public sealed partial class AppLibraryModuleState
    {
        private const string SysUserLibraryIdString = "system_user_library";

        /// <summary>
        /// The id of the Android system user's game library. A new instance each time, as ids are
        /// mutable messages.
        /// </summary>
        public static AppLibraryId SysUserLibraryId => new(SysUserLibraryIdString);

        /// <summary>
        /// The newest modification time of any Android game library, 0 when none was modified.
        /// </summary>
        public long GlobalLastModificationTimestampMs() =>
            AndroidGameLibraries.Values.Select(library => library.LastModificationTimestampMs).DefaultIfEmpty(0).Max();
    }
}
