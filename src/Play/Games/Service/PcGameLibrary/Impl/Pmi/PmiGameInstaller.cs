using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Service.Phenotype;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.DIUtils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Play.Games.Service.GoogleDesktopServices.Apps;
using Google.Play.Games.Service.PcGameLibrary.Api;
using Google.Play.Games.Service.PcGameLibrary.Api.Session;
using Google.Play.Games.Service.Util.Processes;
using LegacyPcGameLibrary = Google.Hpe.Service.AppLibrary.PcGameLibrary;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi
{
    /// <summary>
    /// Installs, launches and uninstalls the games of the PC (PMI) game libraries with what the legacy PC game library
    /// uses: the game's WPK, delivered by the gateway, is downloaded and extracted, its installer is run with the
    /// installer arguments the legacy library builds, and the game's registry entries tell whether it is installed.
    /// </summary>
    public sealed class PmiGameInstaller
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IGatewayClientModule _gatewayClientModule;
        private readonly IPcGameDownloader _downloader;
        private readonly IWpkReader _wpkReader;
        private readonly IIoOperations _ioOperations;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IPcGameLibraryUtil _pcGameLibraryUtil;
        private readonly IWindowedProcessWrapperUtil _windowedProcessWrapperUtil;
        private readonly SimpleExecutableProcessWrapper.Factory _simpleExecutableProcessWrapperFactory;
        private readonly IJobObject _jobObject;
        private readonly IPhenotypeModule _phenotypeModule;
        private readonly ISessionTokenResolver.IFactory _sessionTokenResolverFactory;
        private readonly IResolvable<IPcGameSessionModule> _pcGameSessionModule;

        public PmiGameInstaller(IGatewayClientModule gatewayClientModule, IHttpRequestManager httpRequestManager,
            IIoOperations ioOperations, IBattlestarEnvironment battlestarEnvironment, IPcGameLibraryUtil pcGameLibraryUtil,
            IWindowedProcessWrapperUtil windowedProcessWrapperUtil,
            SimpleExecutableProcessWrapper.Factory simpleExecutableProcessWrapperFactory, IJobObject jobObject,
            IPhenotypeModule phenotypeModule, ISessionTokenResolver.IFactory sessionTokenResolverFactory,
            IResolvable<IPcGameSessionModule> pcGameSessionModule)
        {
            _gatewayClientModule = Require.NotNull(gatewayClientModule);
            _downloader = new PcGameDownloader(httpRequestManager);
            _wpkReader = new WpkReader(ioOperations);
            _ioOperations = Require.NotNull(ioOperations);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _pcGameLibraryUtil = Require.NotNull(pcGameLibraryUtil);
            _windowedProcessWrapperUtil = Require.NotNull(windowedProcessWrapperUtil);
            _simpleExecutableProcessWrapperFactory = Require.NotNull(simpleExecutableProcessWrapperFactory);
            _jobObject = Require.NotNull(jobObject);
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _sessionTokenResolverFactory = Require.NotNull(sessionTokenResolverFactory);
            _pcGameSessionModule = Require.NotNull(pcGameSessionModule);
        }

        /// <summary>
        /// Installs the game of <paramref name="request"/> for the account of <paramref name="accountScope"/>,
        /// reporting the download's progress in percent. Returns the installed game's launcher, or null when the game
        /// could not be installed; throws <see cref="OperationCanceledException"/> when cancelled.
        /// </summary>
        public async Task<string?> InstallAsync(ScopeHostBase host, InstallGameRequest request,
            Scoped<IAccountController> accountScope, Action<int> progress, CancellationToken cancellationToken)
        {
            var packageName = request.PackageName;
            var metadata = request.DynastyMetadata;
            if (metadata?.InstallationDetails == null || metadata.LaunchingDetails == null)
            {
                _log.Error($"Cannot install {packageName}: its install request has no metadata.");
                return null;
            }

            var delivery = await host.WhenActive(accountScope).AsyncReturn((account, ct) =>
                host.WhenActive(account.GetAuthenticatedScope()).AsyncReturn((authenticated, ct2) =>
                    _gatewayClientModule.GetWpkDeliveryInfoAsync(packageName, authenticated, null, ct2)));
            var downloadUrl = delivery?.PmiArtifact?.DownloadUrl;
            if (string.IsNullOrEmpty(downloadUrl))
            {
                _log.Error($"No WPK is delivered for {packageName}: {delivery?.WpkDeliveryFailure}",
                    $"{delivery?.RpcStatusCode}");
                return null;
            }

            var installFilesDirectory = new DirectoryInfo(Path.Combine(
                _battlestarEnvironment.LocalAppDataDir, "pmi_game_installs", Path.GetFileName(packageName)));
            try
            {
                var wpk = await _downloader.DownloadAsync(packageName, downloadUrl, installFilesDirectory, ".wpk",
                    details => progress((int)details.ProgressPercentage), cancellationToken);
                var installer = _wpkReader.ReadAndExtractWpk(wpk.FullName,
                    Path.Combine(installFilesDirectory.FullName, "wpk"), cancellationToken).InstallerFileInfo;

                var arguments = await host.WhenActive(_phenotypeModule.FlagsController).AsyncReturn((flags, ct) =>
                    LegacyPcGameLibrary.GetInstallerArgsAsync(packageName, metadata, accountScope, host, flags,
                        _sessionTokenResolverFactory));
                var installerProcess = _simpleExecutableProcessWrapperFactory.Create(installer.FullName, arguments,
                    _jobObject, metadata.InstallationDetails.RequiresElevation);
                _log.Info($"Launching installer for {packageName}");
                _windowedProcessWrapperUtil.StartOrResume(installerProcess);
                await installerProcess.WaitForExitAsync(cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Warn($"{packageName} could not be installed: {e:full}");
                return null;
            }
            finally
            {
                CleanUpInstallFiles(installFilesDirectory);
            }

            var game = new DynastyGame { PackageName = packageName, DynastyMetadata = metadata };
            if (!LegacyPcGameLibrary.CheckGameInstallStatus(game, _pcGameLibraryUtil))
            {
                _log.Warn($"{packageName} not found in the registry after its installer ran.");
                return null;
            }

            var launcherPath = _pcGameLibraryUtil.LocateGameExeFullPath(metadata.LaunchingDetails);
            if (string.IsNullOrEmpty(launcherPath))
            {
                _log.Warn($"The launcher of {packageName} was not found.");
                return null;
            }

            return launcherPath;
        }

        /// <summary>
        /// Runs the uninstaller the game's registry entry names and returns whether the game is gone from the
        /// registry afterwards.
        /// </summary>
        public async Task<bool> UninstallAsync(string packageName, DynastyMetadata metadata)
        {
            var uninstallLocation = metadata.UninstallationDetails.UninstallRegistryLocation;
            var uninstallString = _pcGameLibraryUtil.FindRegValue(uninstallLocation);
            if (string.IsNullOrEmpty(uninstallString))
            {
                _log.Info($"{packageName} not found in the registry: it is uninstalled.");
                return true;
            }

            var (fileName, arguments) = PcSingleLibraryAppScope.SplitUninstallString(uninstallString);
            try
            {
                var uninstallProcess = _simpleExecutableProcessWrapperFactory.Create(fileName, arguments, _jobObject,
                    metadata.UninstallationDetails.RequiresElevation);
                _windowedProcessWrapperUtil.StartOrResume(uninstallProcess);
                await uninstallProcess.WaitForExitAsync();
            }
            catch (Exception e)
            {
                _log.Warn($"The uninstaller of {packageName} failed: {e:full}");
            }

            var uninstalled = string.IsNullOrEmpty(_pcGameLibraryUtil.FindRegValue(uninstallLocation));
            _log.Info($"Uninstaller completed for {packageName}; {(uninstalled ? "uninstalled" : "still installed")}");
            return uninstalled;
        }

        /// <summary>Launches the installed game from its launcher, for the account of <paramref name="accountScope"/>.</summary>
        public async Task<LaunchGameResult> LaunchAsync(ScopeHostBase host, PcGameState game, LaunchGameRequest request,
            Scoped<IAccountController> accountScope)
        {
            if (!host.CanResolve(_pcGameSessionModule))
            {
                _log.Warn($"BSS is not at the right life stage to launch games.");
                return LaunchGameResult.BssNotStartedFailure;
            }

            var launchingDetails = game.DynastyMetadata?.LaunchingDetails;
            var pcGameSession = await host.ResolveAsync(_pcGameSessionModule);
            return await pcGameSession.LaunchLegacyGameAsync(
                new IPcGameSessionModule.GameLauncherDetails(game.Installed.LauncherPath, launchingDetails?.Arguments ?? ""),
                launchingDetails?.RequiresElevation ?? true, request, accountScope);
        }

        private void CleanUpInstallFiles(DirectoryInfo directory)
        {
            try
            {
                if (_ioOperations.DirectoryExists(directory.FullName))
                {
                    _ioOperations.DeleteDirectory(directory.FullName, true);
                }
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to clean up {directory.FullName}: {e}");
            }
        }
    }
}
