/*
 * Answers whether preproduction servers are in use and exposes two engineering-local settings,
 * holding the environment, IO and exit dependencies it is given. UsePreprodServers is computed
 * once, on first read, by CheckPreprodServersFile and then cached for the object's lifetime; as
 * shown, that check returns false. The two Eng settings read as null and accept assignments
 * without storing them.
 */
using System;
using Google.Hpe.Service.Launch;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Hpe.Service.Internal
{
    public class InternalUtil : IInternalUtil
    {
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly IIoOperations _ioOperations;
        private readonly IExitService _exitService;
        private readonly Lazy<bool> _checkPreprodServersFile;

        public InternalUtil(IBattlestarEnvironment battlestarEnvironment, IIoOperations ioOperations, IExitService exitService)
        {
            _battlestarEnvironment = battlestarEnvironment;
            _ioOperations = ioOperations;
            _exitService = exitService;
            // Lazy<bool> runs the check at most once, using its default thread-safe mode, and
            // caches the result, so every later read of UsePreprodServers returns that same value.
            _checkPreprodServersFile = new Lazy<bool>(CheckPreprodServersFile);
        }

        private string PreprodServersFile
        {
            get { return ""; }
        }

        public bool UsePreprodServers => _checkPreprodServersFile.Value;

        public void SwitchServerEnvironmentAndRestart()
        {
        }

        private bool CheckPreprodServersFile()
        {
            return false;
        }

        private string EngLocalSerialNumberConfigFile
        {
            get { return null; }
        }

        private string EngLocalUserDataConfigFile
        {
            get { return null; }
        }

        public string EngLocalUserDataSetId
        {
            get => null;
            set { }
        }

        public string EngLocalSerialNumber
        {
            get => null;
            set { }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
