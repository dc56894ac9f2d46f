using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// Describes a precondition that has to be met before a program stage is entered.
/// </summary>
/// <typeparam name="TProgramStageScope">The program stage the precondition belongs to.</typeparam>
public interface IStagePrecondition<TProgramStageScope>
{
    /// <summary>
    /// Waits until the precondition is met.
    /// </summary>
    Task WaitAsync(CancellationToken ct);
}
