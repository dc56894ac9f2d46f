using System;
using System.Collections.Generic;
using System.IO;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// File system operations behind an interface, so code that touches the disk can be given a
    /// fake in tests.
    /// </summary>
    public interface IIoOperations
    {
        bool FileExists(string path);

        bool DirectoryExists(string path);

        /// <summary>
        /// Creates the directory and any missing parents; an existing directory is left as is.
        /// </summary>
        void CreateDirectory(string path);

        void DeleteDirectory(string path, bool recursive);

        /// <summary>
        /// Deletes the file; a missing file is not an error.
        /// </summary>
        void DeleteFile(string path);

        /// <summary>
        /// Moves the file; throws if the destination exists.
        /// </summary>
        void MoveFile(string sourcePath, string destinationPath);

        /// <summary>
        /// Creates or truncates the file and returns it open for reading and writing, not shared
        /// with other openers while the stream lives.
        /// </summary>
        Stream CreateFile(string path, FileOptions options = FileOptions.None);

        /// <summary>
        /// The full paths of the files directly in <paramref name="directoryPath"/>.
        /// </summary>
        IEnumerable<string> EnumerateFiles(string directoryPath);

        /// <summary>
        /// Extracts the zip archive at <paramref name="archivePath"/> into
        /// <paramref name="destinationDirectory"/>.
        /// </summary>
        void ExtractToDirectory(string archivePath, string destinationDirectory);

        DateTimeOffset GetFileCreationTimeUtc(string path);

        DateTimeOffset GetFileModificationTimeUtc(string path);

        DateTimeOffset GetDirectoryModificationTimeUtc(string path);
    }
}
