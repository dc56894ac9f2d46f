namespace Google.Hpe.Service.ContentSyncForPc
{
    /// <summary>
    /// The module that tells the gateway which PC games are installed whenever the PC game library
    /// changes. It has no calls of its own: it runs while it is active.
    /// </summary>
    public interface IContentSyncForPcModule
    {
    }
}
