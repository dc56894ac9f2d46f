/*
 * Declares a contract for creating an Android user through an emulator requests controller and
 * reporting its id and serial number.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.AndroidUsers
{
    public interface IAndroidUserCreator
    {
        public record Result(bool Success, int AndroidUserId, long UserSerialNumber);

        Task<Result> CreateAndroidUserAsync(
            IEmulatorAndroidUserRequestsController emulatorAndroidUserRequestsController,
            CancellationToken cancellationToken);
    }
}
