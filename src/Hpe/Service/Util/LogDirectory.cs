using System;
using System.IO;
using System.Management;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Util
{
    public class LogDirectory : ILogDirectory
    {
        private LogDirectory(DirectoryInfo directoryInfo)
        {
            // The path to this directory is fixed at construction. Whether it exists and is usable
            // is decided in Initialize.
            DirectoryInfo = Require.NotNull(directoryInfo);
        }

        public DirectoryInfo DirectoryInfo { get; }
        public Exception InitException { get; private set; }
        public bool Compressed { get; private set; }

        /// <summary>
        /// Convenience method to create the log directory.  This method will catch any exceptions thrown
        /// during initialization.  Those exceptions are then accessible via the <see cref="ILogDirectory.InitException"/>
        /// property.  After initialization, the directory must exist.
        /// </summary>
        public static LogDirectory Create(string path, bool enableCompression)
        {
            Require.NotEmpty(path, "Path is required.");
            return Create(new DirectoryInfo(path), enableCompression);
        }

        /// <summary>
        /// Convenience method to create the log directory.  This method will catch any exceptions thrown
        /// during initialization.  Those exceptions are then accessible via the <see cref="ILogDirectory.InitException"/>
        /// property.  After initialization, the directory must exist.
        /// </summary>
        public static LogDirectory Create(DirectoryInfo directoryInfo, bool enableCompression)
        {
            LogDirectory result = new LogDirectory(directoryInfo);
            try
            {
                result.Initialize(enableCompression);
            }
            catch (Exception e)
            {
                // A failed initialization is stored rather than thrown. GetLogFilePath then
                // refuses to hand out paths.
                result.InitException = e;
            }
            return result;
        }


        /// <summary>
        ///   Gets the full path to the specified log file.
        /// </summary>
        /// <exception cref="CheckException">
        ///   Will be thrown if <see cref="InitException"/> is non-<c>null</c>.
        /// </exception>
        public string GetLogFilePath(string fileName)
        {
            Require.NotEmpty(fileName, "Log file name is required.");
            Check.True(
                InitException == null,
                $@"Unusable due to exception while initializing ""{DirectoryInfo.FullName}""");
            return Path.Combine(DirectoryInfo.FullName, fileName);
        }

        public string GetLogFilePath(string subDirectoryName, string fileName)
        {
            Require.NotEmpty(subDirectoryName, "Directory name is required");
            Require.NotEmpty(fileName, "Log file name is required.");
            Check.True(
               InitException == null,
               $@"Unusable due to exception while initializing ""{DirectoryInfo.FullName}""");
            return Path.Combine(DirectoryInfo.FullName, subDirectoryName, fileName);
        }

        private void Initialize(bool enableCompression)
        {
            if (!DirectoryInfo.Exists)
            {
                DirectoryInfo.Create();
                // Refresh reloads the cached attributes after creation, so the Compressed check
                // below sees the real directory.
                DirectoryInfo.Refresh();
            }

            // Check if the directory has been compressed. If not, try to
            // compress it. Record if we succeeded.
            Compressed = (DirectoryInfo.Attributes & FileAttributes.Compressed) != 0;
            if (!Compressed && enableCompression)
            {
                try
                {
                    // A WMI object path needs each backslash doubled and the name quoted, for
                    // example Win32_Directory.Name="C:\\logs".
                    using (var dir = new ManagementObject("Win32_Directory.Name=\"" + DirectoryInfo.FullName.Replace("\\", "\\\\") + "\""))
                    {
                        // Invoke the method and get the return value
                        ManagementBaseObject result = dir.InvokeMethod("Compress", null, null);
                        // A ReturnValue of 0 means the Compress method succeeded. A missing result
                        // is also treated as 0.
                        UInt32 returnValue = (UInt32)(result?.Properties["ReturnValue"].Value ?? 0);
                        Compressed = (returnValue == 0);
                    }
                }
                catch
                {
                    // Any failure to compress leaves the directory uncompressed without failing
                    // initialization.
                    Compressed = false;
                }
            }
        }
    }
}
