namespace Google.Hpe.Service.AppLibrary
{
    /// <summary>
    /// A library request for one package that carries the referrer the game was installed with, so a
    /// saved install referrer can be put back on it.
    /// </summary>
    public interface IHasGameInstallReferrerRequest
    {
        /// <summary>The package the request is for.</summary>
        string PackageName { get; }

        /// <summary>The referrer the game was installed with; "" when none.</summary>
        string GameInstallReferrer { get; set; }
    }
}
