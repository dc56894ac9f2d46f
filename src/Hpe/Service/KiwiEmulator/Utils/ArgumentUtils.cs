using System.Text.RegularExpressions;

namespace Google.Hpe.Service.KiwiEmulator.Utils
{
    /// <summary>
    /// Helpers for building command-line arguments for the emulator process.
    /// </summary>
    public static class ArgumentUtils
    {
        /// <summary>
        /// Wraps the value in double quotes when it contains quotes, commas or backslashes;
        /// backslashes and double quotes inside it are escaped with a backslash.
        /// </summary>
        public static string EscapeIfNeeded(string val)
        {
            // Backslashes are doubled before quotes are escaped, so a quote's added backslash is
            // not doubled again; a\b becomes "a\\b". A single quote only triggers the wrapping and
            // is left as is.
            return !Regex.IsMatch(val, "\"|'|,|\\\\")
                ? val
                : $"\"{val.Replace("\\", @"\\").Replace("\"", @"\""")}\"";
        }
    }
}
