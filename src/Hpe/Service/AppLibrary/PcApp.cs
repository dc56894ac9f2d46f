namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// One game of the PC game library.
    /// </summary>
    public sealed partial class PcApp
    {
        /// <summary>Whether the game is installed, that is the library knows its installed game.</summary>
        public bool IsInstalled() => InstalledGame != null;

        /// <summary>When the installed game was last launched; 0 when it is not installed or was never launched.</summary>
        public long ToLastLaunchedTimestampMs() => InstalledGame?.LastLaunchedTimestampMs ?? 0;
    }
}
