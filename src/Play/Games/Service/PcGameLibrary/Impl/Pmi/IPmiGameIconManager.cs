namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <summary>
    /// Keeps the icons of the PC games installed through the package manager.
    /// </summary>
    public interface IPmiGameIconManager
    {
        /// <summary>
        /// The icon file of the game with the given package name.
        /// </summary>
        string GetAppIconFilePath(string packageName);
    }
}
