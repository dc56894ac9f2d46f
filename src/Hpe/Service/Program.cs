using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.Util;

namespace Google.Hpe.Service
{
    /// <summary>
    /// The program's entry.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Makes the program's folder the working folder, creates what the start knows before the container (the
        /// start time, the command line, the startup environment of this build, the WPF application and its
        /// dispatcher), builds the container and runs the
        /// <see cref="ProgramLauncher"/>, whose stages run the application's loop until the program exits.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The program's folder is read from the working folder (the client, the notifier task's program, the
            // drivers): whoever starts it (dotnet run, the Task Scheduler in System32), it works from its own.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            var bssStartTime = new BssStartTime(DateTimeOffset.Now);
            var launchArgs = new LaunchArgs(args);
            var (startupEnvironment, kernelObjectNameSuffix) = BuildTimeConstants.IsDevEmulator
                ? (BattlestarStartupEnvironment.CreateDev(), (KernelObjectNameSuffix)new KernelObjectNameSuffixDev())
                : (BattlestarStartupEnvironment.CreateProd(), new KernelObjectNameSuffixProd());
            var application = new ServiceApplication();

            var serviceProvider = new BssServiceProvider(bssStartTime, launchArgs, startupEnvironment,
                kernelObjectNameSuffix, application, application.Dispatcher);
            try
            {
                serviceProvider.GetService<ProgramLauncher>().LaunchProgramAsync().GetAwaiter().GetResult();
            }
            finally
            {
                serviceProvider.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            return Environment.ExitCode;
        }
    }
}
