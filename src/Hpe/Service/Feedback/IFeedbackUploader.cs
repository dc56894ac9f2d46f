using System.Threading.Tasks;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;

namespace Google.Hpe.Service.Feedback
{
    /// <summary>
    /// Sends a finished feedback report.
    /// </summary>
    public interface IFeedbackUploader
    {
        /// <summary>
        /// Uploads <paramref name="request"/>; true if the server accepted it. Failures are
        /// reported as false, not thrown.
        /// </summary>
        Task<bool> UploadFeedbackAsync(UploadFeedbackRequest request);
    }
}
