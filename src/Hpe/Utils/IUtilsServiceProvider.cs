namespace Google.Hpe.Utils
{
    using Google.Hpe.Utils.SystemNative;
    using Jab;

    /// <summary>
    /// Registrations of the host-facing utilities: the file system, the registry, the service's job object,
    /// machine events and the Win32 native method wrappers. All are single instances for the
    /// whole process.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IIoOperations), implementationType: typeof(IoOperations))]
    [Singleton(typeof(IJobObject), implementationType: typeof(JobObject))]
    [Singleton(typeof(ISystemEventsListener), implementationType: typeof(SystemEventsListener))]
    [Singleton(typeof(IKernel32NativeMethods), implementationType: typeof(Kernel32NativeMethods))]
    [Singleton(typeof(IUser32NativeMethods), implementationType: typeof(User32NativeMethodsImpl))]
    [Singleton(typeof(IShell32NativeMethods), implementationType: typeof(Shell32NativeMethods))]
    [Singleton(typeof(IRegistryUtils), implementationType: typeof(RegistryUtilsImpl))]
    public interface IUtilsServiceProvider
    {
    }
}
