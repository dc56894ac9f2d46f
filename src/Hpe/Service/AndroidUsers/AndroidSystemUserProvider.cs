using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AndroidUsers
{
    /// <summary>
    /// An android user creator implementation which provides the Android system user.
    /// </summary>
    internal class AndroidSystemUserProvider : IAndroidUserCreator
    {
        /// <summary>
        /// The system user always has id 0 and serial number 0.
        /// </summary>
        private const int AndroidSystemUserId = 0;
        private const long AndroidSystemUserSerialNumber = 0;

        /// <summary>
        /// Returns the Android system user.
        /// Note that we do not have to wait for a response from the Emulator.
        /// </summary>
        public Task<IAndroidUserCreator.Result> CreateAndroidUserAsync(
            IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController, CancellationToken cancellationToken)
        {
            var result = new IAndroidUserCreator.Result(
                Success: true,
                AndroidUserId: AndroidSystemUserId,
                UserSerialNumber: AndroidSystemUserSerialNumber);
            return Task.FromResult(result);
        }
    }
}
