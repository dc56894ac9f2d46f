/*
 * Builds a metrics SecureEnvErrorDetails from a SecureEnvState. The three numeric codes are copied
 * unchanged, and the error source enum is mapped value by value, since the two enums are separate
 * types.
 */
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;

namespace Google.Hpe.Service.KiwiEmulator.Utils
{
    public static class DatagramRecordUtils
    {
        public static SecureEnvErrorDetails CreateSecureEnvErrorDetails(SecureEnvState secureEnvState)
        {
            return new SecureEnvErrorDetails
            {
                WinKmErrorSource = ConvertToErrorSource(secureEnvState.WinKmErrorSource),
                DpapiLastErrorCode = secureEnvState.DpapiLastErrorCode,
                WinKmErrorCode = secureEnvState.WinKmErrorCode,
                SekStatusCode = secureEnvState.SekStatusCode
            };
        }

        private static SecureEnvErrorDetails.Types.ErrorSource
            ConvertToErrorSource(SecureEnvState.Types.ErrorSource errorSource)
        {
            // Dpapi and Winkm map to the matching values. Every other value, including ones added
            // to SecureEnvState later, becomes Unspecified.
            switch (errorSource)
            {
                case SecureEnvState.Types.ErrorSource.Dpapi:
                    return SecureEnvErrorDetails.Types.ErrorSource.Dpapi;
                case SecureEnvState.Types.ErrorSource.Winkm:
                    return SecureEnvErrorDetails.Types.ErrorSource.Winkm;
                default:
                    return SecureEnvErrorDetails.Types.ErrorSource.Unspecified;
            }
        }
    }
}
