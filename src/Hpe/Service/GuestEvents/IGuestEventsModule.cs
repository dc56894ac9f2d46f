/*
 * Declares the guest events module's AppCrashed event, whose arguments carry a package name that
 * must not be null.
 */
using System;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.GuestEvents
{
    public interface IGuestEventsModule
    {
        event EventHandler<AppCrashedArgs> AppCrashed;
        public sealed class AppCrashedArgs: EventArgs
        {
            public AppCrashedArgs(string packageName)
            {
                PackageName = Require.NotNull(packageName);
            }
            public string PackageName { get; }
        }
    }
}
