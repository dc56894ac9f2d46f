using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

#nullable enable

namespace Google.Hpe.Service.Launch
{
    /// <summary>
    /// Represents the collection of preconditions (if any) that must be fulfilled
    /// before a program stage can proceed. Every precondition not already fulfilled
    /// blocks the program stage's execution until it becomes fulfilled.
    /// </summary>
    /// <typeparam name="TProgramStageScope">The scope of the program stage
    /// to which the preconditions relate.</typeparam>
    [SuppressMessage("Major Code Smell", "S2326:Unused type parameters should be removed",
        Justification = "The type parameter allows DI to inject this type only into consumers of a certain scope."
    )]
    public readonly struct StagePreconditions<TProgramStageScope>

    {
        /// <summary>
        /// Constructs a new instance of the <see cref="StagePreconditions{TProgramStageScope}"/> type
        /// for a certain program stage.
        /// </summary>
        /// <param name="preconditions">The preconditions (if any) that must be fulfilled
        /// before the program stage can proceed.</param>
        public StagePreconditions(IEnumerable<IStagePrecondition<TProgramStageScope>> preconditions)
        {
            // The sequence is stored, not copied, and is enumerated anew on each WaitAsync call.
            _preconditions = Require.NotNull(preconditions);
        }

        /// <summary>
        /// Waits asynchronously until all contained preconditions, if any, are fulfilled.
        /// </summary>
        /// <param name="ct">A cancellation token for the operation.</param>
        public async Task WaitAsync(CancellationToken ct)
        {
            // All waits start at once, so the total time is that of the slowest precondition
            // rather than the sum.
            var tasks = new List<Task>();
            foreach (var precondition in _preconditions) {
                tasks.Add(WaitOneAsync(precondition, ct));
            }

            // With no preconditions the list is empty and WhenAll completes at once.
            await Task.WhenAll(tasks);
        }

        private async Task WaitOneAsync(IStagePrecondition<TProgramStageScope> precondition,
            CancellationToken ct)
        {
            // Each precondition is logged by its type name, so two of the same type are
            // indistinguishable here.
            _log.Debug($"Awaiting stage precondition from {Namer.Name(precondition.GetType())}.");
            try {
                await precondition.WaitAsync(ct);
                _log.Debug($"Stage precondition from {Namer.Name(precondition.GetType())} completed.");
            } catch (OperationCanceledException) {
                _log.Debug($"Stage precondition from {Namer.Name(precondition.GetType())} canceled.");
            }
        }

        private readonly IEnumerable<IStagePrecondition<TProgramStageScope>> _preconditions;

        private static readonly Logger _log = Logger.For<StagePreconditions<TProgramStageScope>>();
    }
}
