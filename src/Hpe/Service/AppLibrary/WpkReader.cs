/*
 * Unpacks a WPK archive into a directory and reads its package and installer configuration into a
 * DeveloperInstalledWpk. ReadAndExtractWpk first checks that the archive does not sit inside the
 * destination. It then replaces any existing destination directory with the extracted contents and
 * parses PackageConfig.pb at the root and installer/InstallerDownloadConfig.pb beneath it. The
 * result points at installer/installer.exe. Each failing step becomes a WpkReaderException with a
 * reason from a fixed set, and cancellation is checked between steps rather than during them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Google.Hpe.Utils;
using Google.Play.Pcnative.Packaging.Format.Protos;
using Strings = System.Runtime.CompilerServices.FormattableStringFactory;

namespace Google.Hpe.Service.AppLibrary
{
  internal class WpkReader : IWpkReader
  {
    private const string PackageConfigFileName = "PackageConfig.pb";
    private const string InstallerDirectoryName = "installer";
    private const string InstallerDownloadConfigFileName = "InstallerDownloadConfig.pb";
    private const string InstallerFileName = "installer.exe";
    private readonly IIoOperations _ioOperations;
    private readonly IProtoFileParser<PackageConfig> _protoFileParserPackageConfig;
    private readonly IProtoFileParser<InstallerDownloadConfig> _protoFileParserInstallerDownloadConfig;

    /// <summary>
    /// Wires the real Protobuf parsers. The internal constructor lets callers substitute them.
    /// </summary>
    public WpkReader(IIoOperations ioOperations)
      :this(
        ioOperations,
        new ProtoFileParser<PackageConfig>(PackageConfig.Parser),
        new ProtoFileParser<InstallerDownloadConfig>(InstallerDownloadConfig.Parser)) { }

    internal WpkReader(
      IIoOperations ioOperations,
      IProtoFileParser<PackageConfig> protoFileParserPackageConfig,
      IProtoFileParser<InstallerDownloadConfig> protoFileParserInstallerDownloadConfig)
    {
      _ioOperations = Require.NotNull(ioOperations);
      _protoFileParserPackageConfig = Require.NotNull(protoFileParserPackageConfig);
      _protoFileParserInstallerDownloadConfig = Require.NotNull(protoFileParserInstallerDownloadConfig);
    }

    public DeveloperInstalledWpk ReadAndExtractWpk(
      string wpkFilePath,
      string destinationDirectory,
      CancellationToken cancellationToken)
    {
      var sourcePath = Path.GetFullPath(wpkFilePath);
      // Trimming any trailing separator and adding exactly one back gives a prefix that matches
      // only paths inside the directory. For a destination of D:\out, the prefix D:\out\ catches
      // D:\out\pkg.wpk but not D:\outside\pkg.wpk. The comparison ignores case.
      var destinationPath = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar);
      var destinationWithSeparator = $"{destinationPath}{Path.DirectorySeparatorChar}";

      // The destination is deleted before extraction, which would remove a source archive stored
      // inside it.
      if (sourcePath.StartsWith(destinationWithSeparator, StringComparison.OrdinalIgnoreCase))
      {
        throw new WpkReaderException(FailureReasonWrapper.Types.FailureReason.MalformedWpk,
          "Source WPK file cannot be inside the destination directory");
      }

      try
      {
        // Existing contents are deleted recursively so extraction starts from an empty directory.
        // Any error while deleting or extracting is reported as MalformedWpk.
        if (_ioOperations.DirectoryExists(destinationDirectory))
        {
          _ioOperations.DeleteDirectory(destinationDirectory, true);
        }
        _ioOperations.ExtractToDirectory(wpkFilePath, destinationDirectory);
      }
      catch (Exception ex)
      {
        throw new WpkReaderException(FailureReasonWrapper.Types.FailureReason.MalformedWpk, "Error extracting WPK", ex);
      }
      // Cancellation is observed only after extraction finishes, and the extracted files stay on
      // disk when it throws.
      cancellationToken.ThrowIfCancellationRequested();

      var packageConfigFilePath = Path.Combine(destinationDirectory, PackageConfigFileName);
      PackageConfig packageConfig;
      try
      {
        packageConfig = _protoFileParserPackageConfig.ReadProtoFile(packageConfigFilePath);
      }
      catch (Exception ex)
      {
        throw new WpkReaderException(
            FailureReasonWrapper.Types.FailureReason.FailedToParseProtoMessage,
            "Error parsing PackageConfig proto message",
            ex);
      }
      cancellationToken.ThrowIfCancellationRequested();

      // The null-conditional check also rejects a null parse result as an unsupported package
      // type.
      if (packageConfig?.Type != PackageConfig.Types.PackageType.DeveloperInstalled)
      {
        throw new WpkReaderException(
            FailureReasonWrapper.Types.FailureReason.PackageTypeNotSupported,
            "Only Developer Installed WPK is supported currently");
      }

      var installerDownloadConfigFilePath = Path.Combine(destinationDirectory,
                                                         InstallerDirectoryName,
                                                         InstallerDownloadConfigFileName);
      InstallerDownloadConfig downloadConfig;
      try
      {
        downloadConfig = _protoFileParserInstallerDownloadConfig.ReadProtoFile(installerDownloadConfigFilePath);
      }
      catch (Exception ex)
      {
        throw new WpkReaderException(
            FailureReasonWrapper.Types.FailureReason.FailedToParseProtoMessage,
            "Error parsing InstallerDownloadConfig proto message",
            ex);
      }
      cancellationToken.ThrowIfCancellationRequested();

      // The installer file's existence is not checked here; FileInfo only records the path.
      var installerPath = new FileInfo(Path.Combine(destinationDirectory,
                                                    InstallerDirectoryName,
                                                    InstallerFileName));
      return new DeveloperInstalledWpk(downloadConfig, packageConfig, installerPath);
    }
  }

  public class WpkReaderException : Exception
  {
    /// <summary>
    /// These four reasons are the only ones the constructor accepts; each reason is checked against
    /// this set through Require.True.
    /// </summary>
    private static readonly HashSet<FailureReasonWrapper.Types.FailureReason> _validFailureReasons =
      new HashSet<FailureReasonWrapper.Types.FailureReason>
      {
        FailureReasonWrapper.Types.FailureReason.MalformedWpk,
        FailureReasonWrapper.Types.FailureReason.FailedToParseProtoMessage,
        FailureReasonWrapper.Types.FailureReason.PackageTypeNotSupported,
        FailureReasonWrapper.Types.FailureReason.InstallationFailed,
      };

    public WpkReaderException(
        FailureReasonWrapper.Types.FailureReason failureReason,
        string message,
        Exception innerException = null)
      : base(message, innerException)
    {
      Require.True(_validFailureReasons.Contains(failureReason));
      FailureReason = failureReason;
    }

    public FailureReasonWrapper.Types.FailureReason FailureReason { get; }
  }
}
