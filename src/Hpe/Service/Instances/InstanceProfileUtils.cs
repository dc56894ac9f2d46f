using System.IO;
using Google.Hpe.Utils;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.Instances
{
    /// <summary>
    /// Responsible for creating local file paths given instance ids.
    /// </summary>
    public class InstanceProfileUtils
    {
        /// <summary>
        /// Folder name under the service's local application data directory; changing it orphans
        /// images already cached under the old name.
        /// </summary>
        private const string ProfileImageFolderName = "profile_image_cache";

        private readonly IBattlestarEnvironment _battlestarEnvironment;

        /// <param name="battlestarEnvironment">
        /// Used to determine the path to the service's local application data directory in
        /// which to store an account image file.
        /// </param>
        public InstanceProfileUtils(IBattlestarEnvironment battlestarEnvironment)
        {
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        }

        /// <summary>  The directory of the instance image cache. The instances images cache directory is
        /// a subdirectory of the parent Android service's local application data directory.
        /// ex. ..\PlayerData\VMMac\LocalAppData\profile_image_cache. </summary>
        public string ImageCacheDirectory => Path.Combine(_battlestarEnvironment.LocalAppDataDir, ProfileImageFolderName);

        /// <summary>
        /// Gets the path where an account image is cached.
        /// </summary>
        public string GetProfileImagePath(InstanceId instanceId) => Path.Combine(ImageCacheDirectory, instanceId.AsExplicitString() + ".png");
    }
}
