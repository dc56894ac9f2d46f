namespace Google.Hpe.Service.Util;

using System;
using System.IO;

/// <summary>
/// An interface to provide access to the Log directory
/// </summary>
public interface ILogDirectory
{
    /// <summary>
    /// a directory info for the directory
    /// </summary>
    DirectoryInfo DirectoryInfo { get; }

    /// <summary>
    /// Exception thrown while initializing the log directory
    /// </summary>
    Exception? InitException { get; }

    /// <summary>
    /// Compressed directories can not be written to.
    /// </summary>
    bool Compressed { get; }

    /// <summary>
    /// Returns the file path to a file in a log subdirectory
    /// </summary>
    /// <param name="fileName">filename of the desired log file</param>
    /// <returns>the full path to the file</returns>
    string GetLogFilePath(string fileName);

    /// <summary>
    /// Returns the path to the specified file in the given subdirectory.
    /// </summary>
    string GetLogFilePath(string subDirectoryName, string fileName);
}
