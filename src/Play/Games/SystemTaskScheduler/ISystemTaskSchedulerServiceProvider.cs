using Jab;

namespace Google.Play.Games.SystemTaskScheduler
{
    /// <summary>
    /// Registrations of the Windows task scheduler access, through the Task Scheduler's COM service.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(ITaskScheduleManager), typeof(TaskScheduleManager))]
    [Singleton(typeof(Func<TaskScheduler.ITaskService>), Factory = nameof(CreateTaskServiceFactory))]
    public interface ISystemTaskSchedulerServiceProvider
    {
        public static Func<TaskScheduler.ITaskService> CreateTaskServiceFactory() =>
            () => (TaskScheduler.ITaskService)new TaskScheduler.TaskScheduler();
    }
}
