/*
 * Names which background trace file operation failed. Unknown is the zero default.
 */
namespace Google.Hpe.Service.BackgroundTrace
{
    public enum BackgroundTraceFileOpError
    {
        Unknown,
        DeleteCachedFile,
        ReadFileForUpload,
        CreateCacheDir,
        WriteTraceFile,
        CacheFileMissing,
    }
}
