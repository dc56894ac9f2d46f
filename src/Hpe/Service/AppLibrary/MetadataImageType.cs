namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// A kind of game artwork kept in the image cache, with the file name ending its cached files.
    /// </summary>
    public sealed class MetadataImageType
    {
        public static readonly MetadataImageType Background = new("background.png");
        public static readonly MetadataImageType AppIcon = new("icon.png");

        /// <summary>
        /// The icon of the game's Windows shortcuts, made from the app icon.
        /// </summary>
        public static readonly MetadataImageType ShortcutIcon = new("icon.ico");
        public static readonly MetadataImageType Logo = new("logo.png");

        private MetadataImageType(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
