/*
 * Checks a vendor cabinet file's Authenticode signature and extracts odm.img from it to a given
 * path. VerifyAndExtractOdmAsync gates on the signature. ExtractOdmAsync then runs the system
 * expand.exe, under the supplied job object, into a fresh temporary directory. It moves the image
 * to the destination and deletes the temporary directory. ExtractTarAsync runs tar.exe the same
 * way for a .tar.gz archive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Authenticode;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.Nexus
{
    public class VendorCab : IVendorCab
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly string _sourceCabFile;
        private readonly IJobObject _jobObject;

        public VendorCab(string sourceCabFile, IJobObject jobObject)
        {
            // The cabinet must exist when the object is built; the later methods do not check
            // again.
            Require.True(File.Exists(sourceCabFile));
            _sourceCabFile = sourceCabFile;
            _jobObject = Require.NotNull(jobObject);
        }

        public async Task<bool> VerifyAndExtractOdmAsync(string destinationPath, CancellationToken cancellationToken, bool requireSigned = true)
        {
            // With requireSigned false, the signature step is skipped entirely. Any result other
            // than Success returns false without extracting.
            if (requireSigned)
            {
                var result = SignatureVerification.VerifyAuthenticodeSignature(_sourceCabFile);
                if (result != SignatureVerification.Result.Success)
                {
                    _log.Error($"Failed to verify signature for the cab file with status {result}!");
                    return false;
                }
            }
            return await ExtractOdmAsync(destinationPath, cancellationToken);
        }

        private async Task<bool> ExtractOdmAsync(string destinationPath, CancellationToken cancellationToken)
        {
            string tmpDir;
            try
            {
                // A random name under the temp path keeps each extraction separate, so a leftover
                // odm.img from another run cannot be mistaken for this run's file.
                tmpDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tmpDir);
            }
            catch (Exception e)
            {
                _log.Info($"Failed to create temporary directory to extract cab; error: {e}");
                return false;
            }

            // Evaluates to odm.img, the only file expand.exe is asked to extract from the cabinet.
            var odmFilename = Path.ChangeExtension("odm", "img");
            var ps = new ProcessStartInfo()
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe"),
                Arguments = $"\"{_sourceCabFile}\" -F:\"{odmFilename}\" \"{tmpDir}\" -R",
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // Success is judged below only by whether odm.img appears in tmpDir, not by how
            // expand.exe exits.
            var process = new SimpleProcessWrapper(_jobObject, ps);
            process.Start();
            await process.WaitForExitAsync(cancellationToken);

            var result = false;
            try
            {
                var odmPath = Path.Combine(tmpDir, "odm.img");
                result = File.Exists(odmPath);
                if (result)
                {
                    // An existing destination is deleted first because File.Move without an
                    // overwrite option throws when the target exists.
                    if (File.Exists(destinationPath))
                    {
                        _log.Info($"Overwriting preexisting {destinationPath} file.");
                        File.Delete(destinationPath);
                    }
                    File.Move(odmPath, destinationPath);
                    _log.Info($"Moved odm.img.");
                }
                else
                {
                    _log.Warn($"Failed to find odm after extracting CAB");
                }
                // The temporary directory is removed whether or not the image was found.
                if (Directory.Exists(tmpDir))
                {
                    Directory.Delete(tmpDir, true);
                }

                _log.Info($"Processed the odm.img.");
            }
            catch (Exception e)
            {
                _log.Error(
                    $"Failed to copy odm.img to {destinationPath}; error: {e.Message}"
                );
                // The image is only in place if it left the temporary directory.
                result = result && !File.Exists(Path.Combine(tmpDir, odmFilename));
            }

            // True only when odm.img was found and moved to the destination; a failure to move it
            // resets the result.
            return result;
        }

        /// <summary>
        /// Extracts a gzip-compressed tar archive into targetDir with the system tar.exe under the
        /// given job object, awaiting the process exit with the supplied token.
        /// </summary>
        private async Task ExtractTarAsync(string tarGz, string targetDir, IJobObject jobObject,
            CancellationToken cancellationToken)
        {
            var ps = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe"),
                Arguments = $"-xvzf \"{tarGz}\" -C \"{targetDir}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = new SimpleProcessWrapper(jobObject, ps);
            process.Start();
            await process.WaitForExitAsync(cancellationToken);
        }
    }
}
