/*
 * Registers or removes a Windows Task Scheduler task, in the root folder under a fixed name, that
 * starts an executable with the /bg argument when the given user unlocks their session. Each
 * public method runs its work on the thread pool through Task.Run. That work builds a fresh
 * service object from the injected delegate and connects it before any other call. Every exception
 * is logged at debug level and swallowed, so the returned tasks complete without faulting even
 * when registration or removal fails.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Google.Play.Games.Logging;
using Directory = System.IO.Directory;

namespace Google.Play.Games.SystemTaskScheduler;

public sealed class TaskScheduleManager : ITaskScheduleManager
{
    private const string RootFolder = @"\";
    private const string TaskName = "Google Play Games Notifier";
    private const string Author = "Google Play Games";
    private const string Description = "Displays notifications from Google Play Games and your installed games." +
                                       " If this task is turned off, you might not receive notifications in a timely manner.";
    private const string CommandLineArgs = "/bg";
    /// <summary>
    /// ISO 8601 duration of ten seconds, used as the delay between the unlock and the start of the
    /// action.
    /// </summary>
    private const string TaskStartDelay = "PT10S";  // ISO8601 time duration
    /// <summary>
    /// SDDL DACL giving generic all access to LocalSystem (SY) and built-in administrators (BA);
    /// the user's own entry is appended at run time.
    /// </summary>
    private const string DefaultSddl = "D:(A;;GA;;;SY)(A;;GA;;;BA)";  // ACE access control list
    /// <summary>
    /// The GENERIC_ALL access right.
    /// </summary>
    private const int GenericAllAccessMask = 0x10000000;
    
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly Func<TaskScheduler.ITaskService> _createTaskService;

    /// <param name="createTaskService">Creates the Task Scheduler service, not yet connected.</param>
    public TaskScheduleManager(Func<TaskScheduler.ITaskService> createTaskService)
    {
        _createTaskService = createTaskService;
    }

    public Task CreateOrUpdateTaskAsync(string userName, string executablePath)
    {
        return Task.Run(() => CreateOrUpdateTask(userName, executablePath));
    }

    private void CreateOrUpdateTask(string userName, string executablePath)
    {
        try
        {
            _log.Debug($"Connecting to task scheduler service for task creation");
            var taskService = _createTaskService();
            // Connect must come before NewTask and GetFolder, which need a connected service.
            taskService!.Connect();
            _log.Debug($"Starting background task creation");
            var taskDefinition = taskService.NewTask(0);
            // Metadata
            taskDefinition.RegistrationInfo.Author = Author;
            taskDefinition.RegistrationInfo.Description = Description;
            // Trigger: on session unlock
            var unlockTrigger = taskDefinition.Triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_SESSION_STATE_CHANGE) as TaskScheduler.ISessionStateChangeTrigger;
            // Limits the trigger to unlocks by this account rather than by any user.
            unlockTrigger!.UserId = userName;
            unlockTrigger.StateChange = TaskScheduler._TASK_SESSION_STATE_CHANGE_TYPE.TASK_SESSION_UNLOCK;
            unlockTrigger.Delay = TaskStartDelay;
            // Action: main executable
            var execAction = taskDefinition.Actions.Create(TaskScheduler._TASK_ACTION_TYPE.TASK_ACTION_EXEC) as TaskScheduler.IExecAction;
            execAction!.Path = executablePath;
            execAction.Arguments = CommandLineArgs;
            // Principal
            var userSecurityIdentifier = (SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier));
            taskDefinition.Principal.Id = userSecurityIdentifier.Value;
            // Settings
            taskDefinition.Settings.RunOnlyIfNetworkAvailable = true;
            // Security Descriptor
            var securityDescriptor = new RawSecurityDescriptor(DefaultSddl);
            // Inserting at index Count places the user's allow entry after the two default
            // entries.
            securityDescriptor.DiscretionaryAcl.InsertAce(
                securityDescriptor.DiscretionaryAcl.Count,
                new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, GenericAllAccessMask, userSecurityIdentifier, false, null));
            // The descriptor goes back to the task as SDDL text, owner, group, DACL and SACL
            // included.
            taskDefinition.RegistrationInfo.SecurityDescriptor = securityDescriptor.GetSddlForm(AccessControlSections.All);
            
            var rootFolder = taskService.GetFolder(RootFolder);
            // TASK_CREATE_OR_UPDATE overwrites a task of the same name, so repeated calls keep one
            // task; the interactive token logon needs no password, hence null, and runs only while
            // the user is logged on.
            rootFolder.RegisterTaskDefinition(TaskName, taskDefinition, (int)TaskScheduler._TASK_CREATION.TASK_CREATE_OR_UPDATE,
                userName, null, TaskScheduler._TASK_LOGON_TYPE.TASK_LOGON_INTERACTIVE_TOKEN);
            _log.Debug($"Task creation succeeded");
        }
        catch(Exception e)
        {
            _log.Debug($"Task creation failure {e}");
        }
    }

    public Task DeleteTaskAsync()
    {
        return Task.Run(DeleteTask);
    }
    
    private void DeleteTask()
    {
        try
        {
            _log.Debug($"Connecting to task scheduler service for task deletion");
            var taskService = _createTaskService();
            taskService!.Connect();
            _log.Debug($"Starting background task removal");
            var rootFolder = taskService.GetFolder(RootFolder);
            // Flag 0 leaves hidden tasks out; DeleteTask is called only when a listed task's name
            // equals TaskName exactly.
            if (rootFolder.GetTasks(0)
                .Cast<TaskScheduler.IRegisteredTask>().Any(task => task.Name == TaskName))
            {
                rootFolder.DeleteTask(TaskName, 0);
            }
        }
        catch(Exception e)
        {
            _log.Debug($"Task removal failure {e}");
        }
    }
}
