/*
 * Delegate shape for showing a chooser from ChooserData, yielding the chosen AppLibraryId
 * asynchronously and honoring a cancellation token.
 */
using Google.Hpe.Service.AppLibrary;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.AppLauncher {
  internal delegate Task<AppLibraryId> ShowChooserDialogTaskDelegate(ChooserData chooserData, CancellationToken ct);
}
