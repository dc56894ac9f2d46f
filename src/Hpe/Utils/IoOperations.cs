using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// <see cref="IIoOperations"/> on the real file system.
    /// </summary>
    public sealed class IoOperations : IIoOperations
    {
        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public void DeleteFile(string path) => File.Delete(path);

        public void MoveFile(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);

        public Stream CreateFile(string path, FileOptions options = FileOptions.None) =>
            new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, options);

        public IEnumerable<string> EnumerateFiles(string directoryPath) => Directory.EnumerateFiles(directoryPath);

        public void ExtractToDirectory(string archivePath, string destinationDirectory) =>
            ZipFile.ExtractToDirectory(archivePath, destinationDirectory);

        public DateTimeOffset GetFileCreationTimeUtc(string path) =>
            new DateTimeOffset(File.GetCreationTimeUtc(path));

        public DateTimeOffset GetFileModificationTimeUtc(string path) =>
            new DateTimeOffset(File.GetLastWriteTimeUtc(path));

        public DateTimeOffset GetDirectoryModificationTimeUtc(string path) =>
            new DateTimeOffset(Directory.GetLastWriteTimeUtc(path));
    }
}
