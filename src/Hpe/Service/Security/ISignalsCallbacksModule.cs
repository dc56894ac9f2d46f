using System;
using Google.Hpe.Service.Launch;

namespace Google.Hpe.Service.Security;
using Google.Hpe.Scoping.BssStages;

/// <summary>
/// Registers callbacks with C++.
/// </summary>
public interface ISignalsCallbacksModule
{
    /// <summary>
    /// Registers the managed callbacks with native code for the given security signal service
    /// context; the delegates passed must stay referenced for as long as native code may call them,
    /// or the garbage collector can free them.
    /// </summary>
    void RegisterCallbacks(IntPtr context);
}
