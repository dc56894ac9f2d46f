using System;
using System.IO;

namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// A file system watcher of one file, reduced to what the emulator module uses.
    /// </summary>
    public interface IFileSystemWatcherWrapper : IDisposable
    {
        /// <summary>Raised when the watched file is created.</summary>
        event FileSystemEventHandler Created;
    }
}
