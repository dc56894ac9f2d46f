using System;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.KiwiEmulator;

/// <summary>
///     The UI reuses user interaction logic with the sidebar, by sending similar, but artificial messages, based on
///     its own user input.
/// </summary>
public sealed class ProcessSidebarUserActionRequestArgs : EventArgs
{
    /// <summary>
    /// A null request is rejected at construction.
    /// </summary>
    public ProcessSidebarUserActionRequestArgs(ProcessSidebarUserActionRequest request)
    {
        Request = Require.NotNull(request);
    }

    public ProcessSidebarUserActionRequest Request { get; }
}
