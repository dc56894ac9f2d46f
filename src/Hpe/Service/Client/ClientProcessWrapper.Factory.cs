using Google.Hpe.Service.Internal;
using Google.Hpe.Service.RuntimeSettings;
using Google.Hpe.Service.SystemSettings;
using Google.Hpe.Service.Util;
using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.Ipc;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;

namespace Google.Hpe.Service.Client
{
    public sealed partial class ClientProcessWrapper
    {
        /// <summary>
        /// Supplies the injected services to the private constructor; each call makes a new wrapper (the client
        /// process starts only when the wrapper is started).
        /// </summary>
        public class Factory : IClientProcessWrapper.IFactory
        {
            private readonly IBattlestarEnvironment _battlestarEnvironment;
            private readonly IBssCrashReporter _crashReporter;
            private readonly IInternalUtil _internalUtil;
            private readonly IIpcDispatcherService<Datagram> _ipcDispatcherService;
            private readonly IJobObject _jobObject;
            private readonly ILogDirectory _logDirectory;
            private readonly IRuntimeSettingsModule _runtimeSettingsModule;
            private readonly ISystemSettingsModule _systemSettingsModule;
            private readonly IUser32NativeMethods _user32NativeMethods;

            public Factory(IBattlestarEnvironment battlestarEnvironment, IBssCrashReporter crashReporter,
                IInternalUtil internalUtil, IIpcDispatcherService<Datagram> ipcDispatcherService, IJobObject jobObject,
                ILogDirectory logDirectory, IRuntimeSettingsModule runtimeSettingsModule,
                ISystemSettingsModule systemSettingsModule, IUser32NativeMethods user32NativeMethods)
            {
                _battlestarEnvironment = battlestarEnvironment;
                _crashReporter = crashReporter;
                _internalUtil = internalUtil;
                _ipcDispatcherService = ipcDispatcherService;
                _jobObject = jobObject;
                _logDirectory = logDirectory;
                _runtimeSettingsModule = runtimeSettingsModule;
                _systemSettingsModule = systemSettingsModule;
                _user32NativeMethods = user32NativeMethods;
            }

            public IClientProcessWrapper Create(string clientHomeUrl, SystemTheme systemTheme) =>
                new ClientProcessWrapper(_battlestarEnvironment, _crashReporter, _internalUtil, _ipcDispatcherService,
                    _jobObject, _logDirectory, _runtimeSettingsModule, _systemSettingsModule, _user32NativeMethods,
                    clientHomeUrl, systemTheme);
        }
    }
}
