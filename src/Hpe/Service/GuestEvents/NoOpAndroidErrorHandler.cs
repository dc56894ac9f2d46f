/*
 * An Android error handler that ignores reported hangs and completes at once.
 */
using System.Threading.Tasks;

namespace Google.Hpe.Service.GuestEvents
{
    public sealed class NoOpAndroidErrorHandler: IAndroidErrorHandler
    {
        public Task OnSupposedHangInSfAndHwcAsync()
        {
            return Task.CompletedTask;
        }
    }
}
