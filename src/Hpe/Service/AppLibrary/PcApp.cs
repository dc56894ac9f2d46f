namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// One game of the PC game library.
    /// </summary>
    public sealed partial class PcApp
    {
        /// <summary>Whether the game is installed, that is the library knows its installed game.</summary>
        public bool IsInstalled() => InstalledGame != null;
    }
}
