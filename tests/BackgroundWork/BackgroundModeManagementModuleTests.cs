using System.Linq.Expressions;
using System.Reflection;
using Google.Hpe.Service.BackgroundWork;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using TaskScheduler;
using Xunit;

namespace Google.Hpe.Service.Tests.BackgroundWork;

[Collection(ProgramStages.Name)]
public class BackgroundModeManagementModuleTests
{
    [Fact]
    public async Task TheNotifierTaskStartsTheProgramInBackgroundModeWhenTheUserUnlocksTheSession()
    {
        // The COM interfaces are Windows type identifiers, which the compiler doesn't import: they are named here.
        var taskService = ComObject.Of(ComType("ITaskService"));
        var createTaskService = typeof(Func<>).MakeGenericType(ComType("ITaskService"));
        await using var provider = BssServiceProviderTests.Create(services => services.AddSingleton(createTaskService,
            Expression.Lambda(createTaskService, Expression.Constant(taskService, ComType("ITaskService"))).Compile()));
        var module = (IBackgroundModeManagementModuleTestInterface)provider.GetService<IBackgroundModeManagementModule>();

        await ProgramStages.ActivateAllAsync();
        await module.WaitUntilOperationCompletedAsync().WaitAsync(TimeSpan.FromSeconds(10));

        var service = (ComObject)taskService;
        Assert.Contains("Connect", service.Calls);
        var definition = (ComObject)service.Values["NewTask"]!;
        var trigger = (ComObject)((ComObject)definition.Values["Triggers"]!).Values["Create"]!;
        Assert.Equal(_TASK_SESSION_STATE_CHANGE_TYPE.TASK_SESSION_UNLOCK, trigger.Values["StateChange"]);
        Assert.Equal(Environment.UserName, trigger.Values["UserId"]);
        var action = (ComObject)((ComObject)definition.Values["Actions"]!).Values["Create"]!;
        Assert.Equal("/bg", action.Values["Arguments"]);
        // The program itself, by the name it is built under, in its own folder (the start makes it the working folder).
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, typeof(BssServiceProvider).Assembly.GetName().Name + ".exe"),
            action.Values["Path"]);
        if (OperatingSystem.IsWindows())
        {
            // The task's principal is the user's SID, which only Windows translates.
            Assert.Contains("RegisterTaskDefinition", ((ComObject)service.Values["GetFolder"]!).Calls);
        }
    }

    private static Type ComType(string name) => typeof(BssServiceProvider).Assembly.GetType("TaskScheduler." + name, true)!;

    /// <summary>
    /// The Task Scheduler's COM objects at their interfaces: property values are kept, a call that returns an
    /// object returns a new one of the kind asked for (a trigger or an action by its type), kept under the call's
    /// name, and every call is recorded.
    /// </summary>
    public class ComObject : DispatchProxy
    {
        public List<string> Calls { get; } = new();

        public Dictionary<string, object?> Values { get; } = new();

        public static object Of(Type type) =>
            typeof(DispatchProxy).GetMethod(nameof(Create), Type.EmptyTypes)!
                .MakeGenericMethod(type, typeof(ComObject)).Invoke(null, null)!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var name = targetMethod!.Name;
            Calls.Add(name);
            if (name.StartsWith("set_"))
            {
                Values[name[4..]] = args![0];
                return null;
            }
            var key = name.StartsWith("get_") ? name[4..] : name;
            if (!Values.TryGetValue(key, out var value) && targetMethod.ReturnType.IsInterface)
            {
                Values[key] = value = Of(args?.FirstOrDefault() switch
                {
                    _TASK_TRIGGER_TYPE2.TASK_TRIGGER_SESSION_STATE_CHANGE => ComType("ISessionStateChangeTrigger"),
                    _TASK_ACTION_TYPE.TASK_ACTION_EXEC => ComType("IExecAction"),
                    _ => targetMethod.ReturnType,
                });
            }
            return value;
        }
    }
}
