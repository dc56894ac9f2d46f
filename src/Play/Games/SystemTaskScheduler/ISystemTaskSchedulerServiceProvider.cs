using Jab;

namespace Google.Play.Games.SystemTaskScheduler
{
    /// <summary>
    /// Registrations of the Windows task scheduler access.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ITaskScheduleManager), typeof(TaskScheduleManager))]
    public interface ISystemTaskSchedulerServiceProvider
    {
    }
}
