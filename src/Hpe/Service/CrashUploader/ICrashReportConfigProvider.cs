using System.Collections.Generic;

namespace Google.Hpe.Service.CrashUploader
{
    /// <summary>
    /// Interface for accessing crash reporter configuration data.
    /// </summary>
    public interface ICrashReportConfigProvider
    {
        /// <summary>
        /// Key and value pairs attached to every crash report.
        /// </summary>
        Dictionary<string, string> GetGlobalAnnotations();
        List<string> GetGlobalAttachments();
        /// <summary>
        /// Directory where crash dumps are written and read.
        /// </summary>
        string GetCrashPadDirectory();
        string GetSessionCrashSearchUrl();
    }
}
