using Google.Hpe.Utils;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.HardwareInfo.API;
using System;

namespace Google.Hpe.Service.HardwareInfoUtils
{
    /// <summary>
    /// Implementation of IHardwareInfoDelegates for ServiceLib
    /// Provides hardware information utilities to other libraries through dependency injection
    /// </summary>
    public class HardwareInfoDelegates : IHardwareInfoDelegates
    {
        private readonly IBssCrashReporter _bssCrashReporter;

        /// <summary>
        /// Fails fast at construction when no reporter is given, so a later call can assume it is
        /// set.
        /// </summary>
        public HardwareInfoDelegates(IBssCrashReporter bssCrashReporter)
        {
            _bssCrashReporter = Require.NotNull(bssCrashReporter);
        }

        /// <summary>
        /// Passes the comment and exception through unchanged; any filtering or throttling is the
        /// reporter's.
        /// </summary>
        public void RecordSimulatedCrash(string comments, Exception e)
        {
            _bssCrashReporter.RecordSimulatedCrash(comments, e);
        }
    }
}
