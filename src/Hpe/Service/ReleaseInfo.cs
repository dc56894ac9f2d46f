using System.Reflection;

namespace Google.Hpe.Service
{
    /// <summary>
    /// What identifies this build of the service.
    /// </summary>
    public static class ReleaseInfo
    {
        /// <summary>
        /// The build the running program was made from.
        /// </summary>
        public static class BuildInfo
        {
            /// <summary>
            /// The program's informational version: its version and, when the build recorded one, the source
            /// revision it was built from (for example "1.0.0+0123abcd").
            /// </summary>
            public static string Fingerprint { get; } =
                typeof(ReleaseInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion ?? typeof(ReleaseInfo).Assembly.GetName().Version?.ToString() ?? "";
        }
    }
}
