using System;
using System.IO;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Keeps whether the bundled Nexus driver package (the ODM cab) can be used. A package marked
/// invalid, after its ODM failed to verify or extract, stays unusable until a new package
/// replaces it (a file with another write time).
/// </summary>
public sealed class NexusDriverManager : INexusDriverManager
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly string _cabPath;
    private readonly object _lock = new();
    private DateTime? _invalidCabWriteTimeUtc;

    /// <param name="cabPath">The bundled driver package.</param>
    public NexusDriverManager(string cabPath)
    {
        _cabPath = cabPath;
    }

    /// <inheritdoc />
    public bool GetDriverReady()
    {
        lock (_lock)
        {
            if (!File.Exists(_cabPath))
            {
                _log.Info($"Nexus driver not ready: no package at {_cabPath}");
                return false;
            }

            var writeTimeUtc = File.GetLastWriteTimeUtc(_cabPath);
            if (_invalidCabWriteTimeUtc == writeTimeUtc)
            {
                _log.Info($"Nexus driver not ready: the package at {_cabPath} was marked invalid");
                return false;
            }

            _invalidCabWriteTimeUtc = null;
            return true;
        }
    }

    /// <inheritdoc />
    public void MarkDriverInvalid()
    {
        lock (_lock)
        {
            _invalidCabWriteTimeUtc = File.Exists(_cabPath) ? File.GetLastWriteTimeUtc(_cabPath) : DateTime.MinValue;
        }

        _log.Warn($"Nexus driver package {_cabPath} marked invalid");
    }
}
