namespace Google.Hpe.Service.BackgroundWork
{
    /// <summary>
    /// Module that manages how the service runs in the background.
    /// </summary>
    public interface IBackgroundModeManagementModule
    {
    }
}
