namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// Reading what a <see cref="LaunchGameRequest"/> asks for.
    /// </summary>
    public static class LaunchGameRequestExtensions
    {
        /// <summary>
        /// Whether the request launches a game: it exists and names the game's package. A missing
        /// request, or one without a package name, only starts the emulator.
        /// </summary>
        public static bool IsGameLaunch(this LaunchGameRequest? request) =>
            !string.IsNullOrEmpty(request?.PackageName);
    }
}
