/*
 * Manages cached background traces. It prepares a trace file path from crashpad annotations, marks
 * a trace as saved, reacts to runtime lifecycle stages, flushes cached traces, and initializes the
 * observable upload state with cancellation.
 */
using Google.Play.Games.Observables;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static Google.Hpe.Service.BackgroundTrace.Proto.BackgroundTraceUploadState;

namespace Google.Hpe.Service.BackgroundTrace
{
    public interface IBackgroundTraceUploadController
    {
        IStateObservable<Proto.BackgroundTraceUploadState> ObservableBackgroundTraceUploadState { get; }

        string PrepareTraceFileForCaching(Dictionary<string, string> crashpadAnnotations);

        bool SetTraceSaved(string traceFilePath);

        Task HandleLifecycleStageAsync(Runtime.RuntimeModuleState.Types.LifecycleStage lifecycleStage);

        Task FlushCachedTracesAsync();

        Task InitializeBackgroundTraceUploadStateAsync(CancellationToken ct);
    }
}
