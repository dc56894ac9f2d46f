using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.Launch;
using System.Threading.Tasks;

namespace Google.Hpe.Service.BackgroundTrace
{
    /// <summary>
    /// Module responsible for managing cached metric platform traces if they exist
    /// </summary>
    public interface IBackgroundTraceUploadModule : IEagerService<Runnable>
    {
        /// <summary>
        /// Upload controller, wrapped in Scoped so its lifetime is managed by the scope.
        /// </summary>
        Scoped<IBackgroundTraceUploadController> Controller { get; }

        /// <summary>
        /// Flushes cached traces if they exist and this feature should be triggered.
        /// </summary>
        Task InitiateFlushAsync();
    }
}
