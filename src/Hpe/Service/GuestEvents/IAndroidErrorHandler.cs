using System.Threading.Tasks;

namespace Google.Hpe.Service.GuestEvents
{
    /// <summary>
    /// Handles Android error conditions which require s-p action.
    /// </summary>
    public interface IAndroidErrorHandler
    {
        /// <summary>
        /// Tries to gracefully restart android after receiving a supposed hang event in SurfaceFlinger (SF)
        /// and hwcomposer (HWC) i.e. display.
        /// </summary>
        Task OnSupposedHangInSfAndHwcAsync();
    }
}
