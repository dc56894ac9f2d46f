/*
 * Uploads crash reports as gzip-compressed multipart form posts and keeps crash-reporter
 * annotations in sync with experiment flags. While the flags controller is active, OperateAsync
 * registers the flag annotations and, if enabled, the hardware annotations. It re-registers the
 * flags on each refresh until cancellation, then disposes the HTTP client. UploadCrashAsync
 * serializes callers with a semaphore, raises CrashUploading, applies a persisted per-window
 * throttle, tags the report with a fresh upload id, merges reporter annotations and posts the
 * result. CrashUploaderParams collects the string fields and file parts that
 * CreateMultipartContent turns into form-data, and CrashUploadingArgs carries the package name to
 * event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.SystemCompatibility;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.CrashReport;
using Google.Play.Games.DataStore;
using Google.Play.Games.LifeCycle;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Play.Games.Service.Phenotype;
using Google.Protobuf;

namespace Google.Hpe.Service.CrashUploader;

public class CrashUploaderModule : Module<Runnable>, ICrashUploaderModule
{
    /// <summary>
    /// When Boundary is set it replaces the random multipart boundary, so the serialized body is
    /// identical across runs. When UploadToCrashServer is false, UploadCrashAsync stops before any
    /// annotation merge or network call.
    /// </summary>
    public record CrashUploaderModuleParameters(bool UploadToCrashServer,
        string CrashpadClientId, string? Boundary = null);

    /// <summary>
    /// Enables uploading, takes the client id from CrashReporterApi.GetSessionId and leaves the
    /// boundary random.
    /// </summary>
    public record CrashUploaderModuleParametersDefault(ICrashReporter CrashReporter) : CrashUploaderModuleParameters(true, CrashReporterApi.GetSessionId());

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    ///     Gets the event triggered when uploading the crash. This serves as a way to peek into the crash attachments and
    ///     other information before it is uploaded.
    /// </summary>
    public event EventHandler<CrashUploadingArgs>? CrashUploading;

    public const string CrashSearchUrl =
        "http://crash.example/browse?q=product_name+IN+%28%27Battlestar%27%2C+%27Battlestar_Sensitive%27%29+";

    private static string CrashUploadUrl => Properties.Settings.Default.CrashUploadUrl;
    private const string CrashServerUrl = "http://crash.example";
    private const string UploadIdKey = "upload_id";
    /// <summary>
    /// Together with ThrottleWindow, at most 50 uploads are counted per one-hour window, tracked in
    /// the persisted CrashUploaderState.
    /// </summary>
    internal const int MaxCrashesPerThrottleWindow = 50;
    internal static readonly TimeSpan ThrottleWindow = TimeSpan.FromHours(1);
    private readonly IBssCrashReporter _crashReporter;
    private readonly string _crashpadClientId;
    private readonly IDataStore _dataStoreRef;
    /// <summary>
    /// Not readonly because OperateAsync disposes it when the scope ends and builds a new one on
    /// the next activation; _httpClientDisposed records which state it is in.
    /// </summary>
    private HttpClient _httpClient = new HttpClient();
    private bool _httpClientDisposed;

    private readonly Scope _operationScope;
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
    private readonly ISystemCompatibilityModule _systemCompatibilityModule;
    private readonly bool _uploadToCrashServer;
    private readonly string _multipartBoundary;

    public CrashUploaderModule(IBssCrashReporter crashReporter, IDataStore dataStoreRef,
        ISystemCompatibilityModule systemCompatibilityModule, IPhenotypeModule phenotypeModule,
        CrashUploaderModuleParameters parameters) : base(null)
    {
        _crashpadClientId = parameters.CrashpadClientId;
        _dataStoreRef = Require.NotNull(dataStoreRef);
        _systemCompatibilityModule = Require.NotNull(systemCompatibilityModule);
        Require.NotNull(phenotypeModule);
        _uploadToCrashServer = parameters.UploadToCrashServer;
        // Turning off Expect: 100-continue makes the POST send its body at once instead of first
        // waiting for an interim server reply.
        _httpClient.DefaultRequestHeaders.ExpectContinue = false;
        _multipartBoundary = parameters.Boundary;
        _crashReporter = Require.NotNull(crashReporter);

        // OperateAsync runs through the scope returned here, and that scope's InvalidationToken
        // also cancels semaphore waits and POSTs in UploadCrashAsync.
        _operationScope = WhenActive(phenotypeModule.FlagsController).AsyncCall(OperateAsync);
    }

    /// <summary>
    /// Each flag is written as its boolean text, or "(Unknown)" when its feature sub-message is
    /// null, so a report always carries every key listed here.
    /// </summary>
    private void RegisterAnnotationsFromPhenotypeFlags(
        Shared.V1.ExperimentFlagSnapshot.Types.Features flags)
    {
        _crashReporter.UpdateAnnotation("NexusFeature.EnableAsyncPresent",
            flags.NexusFeature?.EnableAsyncPresent.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("KiwiEmulatorFeature.EnableAsyncPresent",
            flags.KiwiEmulatorFeature?.EnableAsyncPresent.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("GfxstreamPerformanceFeature.EnableVulkanFenceOptimization",
            flags.GfxstreamPerformanceFeature?.EnableVulkanFenceOptimization.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("GfxstreamPerformanceFeature.EnableAsyncResize",
            flags.GfxstreamPerformanceFeature?.EnableAsyncResize.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("GfxstreamPerformanceFeature.EnableSizeMoveRenderPause",
            flags.GfxstreamPerformanceFeature?.EnableSizeMoveRenderPause.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("KiwiEmulatorWindowFeature.EnableUnifiedGameplayWindow",
            flags.KiwiEmulatorWindowFeature?.EnableUnifiedGameplayWindow.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("SidebarFeature.EnableSidebarCollapsibility",
            flags.SidebarFeature?.EnableSidebarCollapsibility.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("PmiClientFeature.EnablePmi",
            flags.PmiClientFeature?.EnablePmi.ToString() ?? "(Unknown)");
        _crashReporter.UpdateAnnotation("AstcEmulationFeature.EnableTextureCache",
            flags.AstcEmulationFeature?.EnableTextureCache.ToString() ?? "(Unknown)");
    }

    /// <summary>
    /// Before a second run, the client from the previous run has already been disposed, so a fresh
    /// one is made with the same header setting.
    /// </summary>
    private async Task OperateAsync(IPhenotypeFlagsController flagsController, CancellationToken ct)
    {
        if (_httpClientDisposed)
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.ExpectContinue = false;
            _httpClientDisposed = false;
        }

        // The handler is a named local function so the same delegate can be removed in the finally
        // block.
        flagsController.OnFlagsRefreshed += RefreshAnnotations;

        void RefreshAnnotations(object? sender, EventArgs e)
        {
            RegisterAnnotationsFromPhenotypeFlags(flagsController.Flags);
        }

        try
        {
            RegisterAnnotationsFromPhenotypeFlags(flagsController.Flags);

            if (flagsController.Flags.CrashReportFeature.EnableHardwareInfo)
            {
                await _crashReporter.RegisterHardwareAnnotationsChangeAsync(
                    _systemCompatibilityModule.ObservableSystemCompatibilityState, ct);
            }

            // Waits until ct is cancelled, keeping the refresh subscription alive for the whole
            // active period; the cancellation exception then runs the finally block.
            await Task.Delay(Timeout.InfiniteTimeSpan, ct);
        }
        finally
        {
            flagsController.OnFlagsRefreshed -= RefreshAnnotations;
            _httpClient.Dispose();
            _httpClientDisposed = true;
        }
    }

    internal MultipartFormDataContent CreateMultipartContent(CrashUploaderParams crashUploaderParams)
    {
        // A null boundary lets MultipartFormDataContent generate its own.
        var content = _multipartBoundary != null ? new MultipartFormDataContent(_multipartBoundary) : new MultipartFormDataContent();
        foreach (var cp in crashUploaderParams.CrashParams)
        {
            // Names are wrapped in quotes for the Content-Disposition header; string fields get no
            // file name.
            content.Add(cp.Value, "\"" + cp.Key + "\"");
        }

        foreach (var file in crashUploaderParams.FileDumps)
        {
            // Each file part uses the key as the field name and the key plus "_dump" as the file
            // name, so a key "minidump" gives name "minidump" and filename "minidump_dump", both
            // quoted.
            content.Add(file.Value, "\"" + file.Key + "\"", "\"" + file.Key + "_dump\"");
        }

        return content;
    }

    /// <summary>
    /// Fills only keys the caller has not set, so caller values win. Common annotations are added
    /// before global ones, so on a shared key the common value is kept.
    /// </summary>
    internal void AddAnnotationsToCrashUploaderParams(CrashUploaderParams crashUploaderParams)
    {
        var initMsg = _crashReporter.CreateCrashpadInitializationMessage();
        foreach (var (key, value) in initMsg.CommonAnnotations)
        {
            if (!crashUploaderParams.CrashParams.ContainsKey(key))
            {
                crashUploaderParams.AddString(key, value);
            }
        }

        foreach (var (key, value) in _crashReporter.GlobalAnnotations)
        {
            if (!crashUploaderParams.CrashParams.ContainsKey(key))
            {
                crashUploaderParams.AddString(key, value);
            }
        }

        // The product field gets a fixed name rather than the message's own, and is added only
        // when the message has a product name.
        if (initMsg.HasProductName && !crashUploaderParams.CrashParams.ContainsKey("prod"))
        {
            crashUploaderParams.AddString("prod", "Battlestar");
        }

        if (initMsg.HasProductVersion && !crashUploaderParams.CrashParams.ContainsKey("ver"))
        {
            crashUploaderParams.AddString("ver", initMsg.ProductVersion);
        }

        // AddString skips empty values, so an empty client id leaves guid out.
        if (!crashUploaderParams.CrashParams.ContainsKey("guid"))
        {
            crashUploaderParams.AddString("guid", _crashpadClientId);
        }
    }

    public async Task<bool> UploadCrashAsync(CrashUploaderParams crashUploaderParams)
    {
        // The wait is outside the try, so Release runs only after the semaphore was taken; if the
        // scope is invalidated, the wait throws instead of returning false. Holding the semaphore
        // keeps the load, check, increment and save of the throttle state from interleaving
        // between callers.
        await _semaphore.WaitAsync(_operationScope.InvalidationToken).ConfigureAwait(false);
        try
        {
            // Copying the event to a local keeps a concurrent unsubscribe from making it null
            // between the check and the call; handlers run while the semaphore is held.
            var handler = CrashUploading;
            if (handler != null)
            {
                handler(this, await GenerateCrashUploadingArgsAsync(crashUploaderParams));
            }

            var state = _dataStoreRef.Load<CrashUploaderState>();
            var now = DateTimeOffset.UtcNow;
            var windowEnd = DateTimeOffset.FromUnixTimeSeconds(state.StartOfCurrentWindowSeconds);
            // The window restarts when more than an hour has passed since its stored start, or
            // when that start lies in the future. Example: with a start of 10:00 and 50 counted,
            // an upload at 10:30 is refused, while at 11:01 the count resets to 0 and the upload
            // proceeds.
            if (now - windowEnd > ThrottleWindow || now < windowEnd)
            {
                state.StartOfCurrentWindowSeconds = now.ToUnixTimeSeconds();
                state.CrashesInCurrentWindow = 0;
            }
            else if (state.CrashesInCurrentWindow >= MaxCrashesPerThrottleWindow)
            {
                _log.Info($"Aborted crash upload due to too many uploads");
                return false;
            }

            // Create a unique ID to pass to specific service call sites so we can search for specific
            // crash reports.
            var id = Guid.NewGuid().ToString();
            // AddString uses a dictionary add, so params that already hold upload_id throw here;
            // the finally block still releases the semaphore.
            crashUploaderParams.AddString(UploadIdKey, id);

            // When uploading is off, this returns true before the counter changes, and a window
            // reset made above is not saved.
            if (!_uploadToCrashServer)
            {
                _log.Info($"uploadToCrashServer is false, not uploading");
                return true;
            }

            AddAnnotationsToCrashUploaderParams(crashUploaderParams);

            // GzipContent reports no length, so the compressed body is sent without a
            // Content-Length.
            var compressedContent = new GzipContent(CreateMultipartContent(crashUploaderParams));
            string responseContent;
            try
            {
                using var response =
                    await _httpClient.PostAsync(CrashUploadUrl, compressedContent, _operationScope.InvalidationToken)
                        .ConfigureAwait(false);
                // PostAsync does not throw on an error status, so any response with a readable
                // body counts as an upload; its body is logged and used in the search hint.
                responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                _log.Info($"Crash upload result: {responseContent}");
            }
            catch (Exception e)
            {
                _log.Warn($"Exception when uploading crash: {e}");
                return false;
            }


            // Log for easy searching
            _log.Info($"Uploaded crash with {UploadIdKey}={id}.",
                $"Search for crash reports at {CrashServerUrl}/{responseContent}");
            // Only uploads whose POST completed add to the count, so throttled, disabled and
            // failed attempts do not use up the window.
            ++state.CrashesInCurrentWindow;

            _dataStoreRef.SaveAsync(state);

            return true;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Reads the "package" field back as text for CrashUploading handlers. A missing field or a
    /// read error yields args with a null Package, so the event still fires.
    /// </summary>
    private async Task<CrashUploadingArgs> GenerateCrashUploadingArgsAsync(
        CrashUploaderParams crashUploaderParams)
    {
        try
        {
            if (crashUploaderParams.CrashParams.TryGetValue("package", out var packageHttpContent) &&
                packageHttpContent != null)
            {
                var package = await packageHttpContent.ReadAsStringAsync();
                return new CrashUploadingArgs(package);
            }

            return new CrashUploadingArgs();
        }
        catch (Exception e)
        {
            _log.Warn($"Exception while generating {nameof(CrashUploadingArgs)}: {e}");
            return new CrashUploadingArgs();
        }
    }
}

public class CrashUploaderParams
{
    public CrashUploaderParams(
        Dictionary<string, HttpContent>? crashParams = null,
        Dictionary<string, HttpContent>? fileDumps = null)
    {
        // A caller's dictionaries are used as given, so the Add methods below write into them.
        _crashParams = crashParams ?? new Dictionary<string, HttpContent>();
        _fileDumps = fileDumps ?? new Dictionary<string, HttpContent>();
    }

    private readonly Dictionary<string, HttpContent> _crashParams;
    private readonly Dictionary<string, HttpContent> _fileDumps;

    public IReadOnlyDictionary<string, HttpContent> CrashParams => _crashParams;
    public IReadOnlyDictionary<string, HttpContent> FileDumps => _fileDumps;

    /// <summary>
    /// An empty or null key or value is ignored silently, while a duplicate key throws from
    /// Dictionary.Add. Returning this lets calls be chained.
    /// </summary>
    public CrashUploaderParams AddString(string key, string value)
    {
        if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
        {
            _crashParams.Add(key, new StringContent(value));
        }

        return this;
    }

    /// <summary>
    /// The stream is wrapped, not read, so it has to stay open until the multipart body has been
    /// sent.
    /// </summary>
    public CrashUploaderParams AddFileStream(FileStream fileStream, string filename)
    {
        if (fileStream != null && !string.IsNullOrEmpty(filename))
        {
            _fileDumps.Add(filename, new StreamContent(fileStream));
        }

        return this;
    }

    public CrashUploaderParams AddStringAsFile(string fileContents, string filename)
    {
        if (!string.IsNullOrEmpty(fileContents) && !string.IsNullOrEmpty(filename))
        {
            _fileDumps.Add(filename, new StringContent(fileContents));
        }

        return this;
    }

    /// <summary>
    /// A null ByteString or an empty name is ignored; otherwise the bytes are copied into an array
    /// at call time.
    /// </summary>
    public CrashUploaderParams AddByteStringAsFile(ByteString? fileContents, string fileName)
    {
        if (fileContents != null && !string.IsNullOrEmpty(fileName))
        {
            _fileDumps.Add(fileName, new ByteArrayContent(fileContents.ToByteArray()));
        }

        return this;
    }
}

/// <summary>
///     Provides data regarding crash uploading.
/// </summary>
public class CrashUploadingArgs : EventArgs
{
    public CrashUploadingArgs(string? package = null)
    {
        Package = package;
    }

    /// <summary>
    /// Null when the params had no readable package field.
    /// </summary>
    public string? Package { get; }
}
