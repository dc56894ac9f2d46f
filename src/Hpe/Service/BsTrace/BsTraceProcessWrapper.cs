/*
 * Starts the BsTrace executable with caller-set arguments, hidden and without the shell. It
 * records the process ID and logs each non-blank line the process writes to standard error.
 * Process lifetime beyond that goes through the ProcessWrapper base, which receives the process
 * through Start(Process) and the job object passed to the constructor.
 */
using System;
using System.Diagnostics;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.BsTrace
{
    internal class BsTraceProcessWrapper : ProcessWrapper
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private Process _bsTraceProcess;

        public BsTraceProcessWrapper(IJobObject jobObjectRef)
            : base(jobObjectRef)
        {
        }

        public int ProcessId { get; private set; }

        public string ProcessArgs { get; set; }

        /// <summary>
        /// True whenever the base class holds a Process reference.
        /// </summary>
        public bool IsRunning => Process != null;

        public override void Start()
        {
            ProcessStartInfo processInfo = new ProcessStartInfo(Service.Properties.BsTraceSettings.Default.BsTraceExecutable,
                ProcessArgs)
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            _bsTraceProcess = new Process
            {
                StartInfo = processInfo
            };
            _bsTraceProcess.ErrorDataReceived += OnErrorReceived;
            Start(_bsTraceProcess);
            // A failure to read the ID is logged and rethrown, so the caller treats the whole
            // launch as failed.
            try
            {
                ProcessId = _bsTraceProcess.Id;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to retrieve the process ID for the BsTrace process: {e}");
                throw;
            }
        }

        /// <summary>
        /// Returning false reports that no graceful stop was carried out.
        /// </summary>
        protected override bool EndProcessGracefully(Process process)
        {
            // We do not have a way to gracefully end the BsTrace process from the outside.
            return false;
        }

        private static void OnErrorReceived(object sender, DataReceivedEventArgs arguments)
        {
            if (arguments.Data is not null && !string.IsNullOrWhiteSpace(arguments.Data))
            {
                _log.Info($"{arguments.Data}");
            }
        }
    }
}
