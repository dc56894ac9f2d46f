namespace Google.Hpe.Service.EmulatorInstaller
{
    /// <summary>
    /// Error code for installer related errors
    /// </summary>
    internal static class EmulatorInstallerErrors
    {
        /// <summary>
        /// Matches the exit code that GetFailedReason maps to Cancelled.
        /// </summary>
        public const int Canceled = 5634;

        public const int NoAvailableVersion = 3;

        // Installer had executed at least:
        //  1. Successfully Installed
        //  2. Successfully Installed, but box is reboot pending
        //  3. Successfully Installed, but services are failed to install
        // and did not update any product variant.
        public const int InstallCompletedWithUnchangedVariant = 100004;

        /// <summary>
        /// Sorts installer exit codes into failure kinds; any code not listed, including 0, maps to
        /// UnknownError.
        /// </summary>
        public static EmulatorInstallerState.Types.Failed.Types.FailedReason GetFailedReason(int exitCode)
        {
            switch (exitCode)
            {
                // These negative values are HRESULT-style codes written as signed 32-bit integers.
                case -2146959355:
                case -1606219753:
                case -2147012889:
                case -2147012894:                   // Windows installer error
                case -2147012867:                   // Windows installer error
                case -2147012739:
                case -2147012721:
                case -2147219452:
                case -2147023170:
                case -2147023174:
                case -2147219196:
                case -2147219455:
                    return EmulatorInstallerState.Types.Failed.Types.FailedReason.SystemError;
                case Canceled:
                    return EmulatorInstallerState.Types.Failed.Types.FailedReason.Cancelled;
                /*
                 * await connection timeout
                 *
                 * 13          External communication (handshake), install batch timers        2 hr
                 * 10703       JwtTokenClient                                                  5 min
                 * 73057       ProcessCrosEnrollmentCertificatesExponentialBackoffStrategy     2 hr
                 * 90101       SessionConnectorWrapper                                         10 min
                 */
                case 13:
                case 10703:
                case 73057:
                case 90101:
                // Codes 4 and -2147024784 are also treated as connection errors, though not listed
                // in the timeout table above.
                case 4:
                case -2147024784:
                    return EmulatorInstallerState.Types.Failed.Types.FailedReason.ConnectionError;
                default:
                    return EmulatorInstallerState.Types.Failed.Types.FailedReason.UnknownError;
            }
        }
    }
}
