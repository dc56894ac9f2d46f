/*
 * Declares COM interop views of the Windows Task Scheduler 2.0 objects so managed code can fill in
 * a task definition and read registered tasks. Every interface is dispatch-only, so each member is
 * reached by its DispId through IDispatch rather than by vtable slot, and those DispId values must
 * match the scheduler's type library. To add a program action, a caller asks the definition's
 * Actions collection to create one and casts the result to IExecAction to set the path and
 * arguments. TypeIdentifier lets the runtime treat these interfaces as equivalent to other
 * declarations carrying the same Guid.
 */
#pragma warning disable SA1600 // Elements should be documented
#pragma warning disable SA1649 // File name should match first type name

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    /// <summary>
    /// Values follow the native action type constants, so the gaps between numbers are deliberate,
    /// and renumbering would make the scheduler create the wrong kind of action.
    /// </summary>
    public enum _TASK_ACTION_TYPE
    {
        /// <summary>
        /// Requests a program-launching action, the kind exposed through IExecAction.
        /// </summary>
        TASK_ACTION_EXEC = 0,
        TASK_ACTION_COM_HANDLER = 5,
        TASK_ACTION_SEND_EMAIL = 6,
        TASK_ACTION_SHOW_MESSAGE = 7,
    }

    [ComImport]
    [DefaultMember("Item")]
    [Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IActionCollection : IEnumerable
    {
        /// <summary>
        /// Creates and appends a new action of the given type and returns it as the base IAction;
        /// for TASK_ACTION_EXEC the result is cast to IExecAction to reach Path and Arguments.
        /// </summary>
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IAction Create([In] _TASK_ACTION_TYPE Type);
    }

    [ComImport]
    [Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IExecAction : IAction
    {
        /// <summary>
        /// Strings cross as BSTR in both directions; Path names the executable the scheduler
        /// starts.
        /// </summary>
        [DispId(10)]
        string Path { [DispId(10)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(10)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(11)]
        string Arguments { [DispId(11)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(11)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Describes the account the task runs under; only its identifier is declared here.
    /// </summary>
    [ComImport]
    [Guid("D98D51E5-C9B4-496A-A9C1-18980261CF0F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IPrincipal
    {
        [DispId(1)]
        string Id { [DispId(1)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport]
    [Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Path")]
    [TypeIdentifier]
    public interface IRegisteredTask
    {
        [DispId(1)]
        string Name { [DispId(1)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// DispId 0 is the IDispatch default member, which is why Path is also the DefaultMember of
        /// the interface; both properties are read-only.
        /// </summary>
        [DispId(0)]
        string Path { [DispId(0)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; }
    }

    [ComImport]
    [Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IRegistrationInfo
    {
        [DispId(1)]
        string Description { [DispId(1)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(2)]
        string Author { [DispId(2)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(2)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Marshaled as a VARIANT, so the object carries whatever type the scheduler stores for the
        /// descriptor.
        /// </summary>
        [DispId(11)]
        object SecurityDescriptor { [DispId(11)][return: MarshalAs(UnmanagedType.Struct)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(11)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.Struct)] set; }
    }

    [ComImport]
    [Guid("754DA71B-4385-4475-9DD9-598294FA3641")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface ISessionStateChangeTrigger : ITrigger
    {
        /// <summary>
        /// The scheduler reads this as an ISO 8601 duration string, such as PT30S for thirty
        /// seconds, not as a number.
        /// </summary>
        [DispId(20)]
        string Delay { [DispId(20)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(20)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Names the user whose session changes fire the trigger.
        /// </summary>
        [DispId(21)]
        string UserId { [DispId(21)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(21)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(22)]
        _TASK_SESSION_STATE_CHANGE_TYPE StateChange { [DispId(22)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(22)][MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
    }

    /// <summary>
    /// Central object a caller edits before registration; each sub-object is read through its
    /// getter and changed in place, while the setters replace it wholesale.
    /// </summary>
    [ComImport]
    [Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface ITaskDefinition
    {
        [DispId(1)]
        IRegistrationInfo RegistrationInfo { [DispId(1)][return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.Interface)] set; }

        [DispId(2)]
        ITriggerCollection Triggers { [DispId(2)][return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(2)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.Interface)] set; }

        [DispId(7)]
        ITaskSettings Settings { [DispId(7)][return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(7)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.Interface)] set; }

        [DispId(12)]
        IPrincipal Principal { [DispId(12)][return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(12)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.Interface)] set; }

        /// <summary>
        /// Entry point for adding program actions through Create.
        /// </summary>
        [DispId(13)]
        IActionCollection Actions { [DispId(13)][return: MarshalAs(UnmanagedType.Interface)][MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(13)][MethodImpl(MethodImplOptions.InternalCall)] [param: In][param: MarshalAs(UnmanagedType.Interface)] set; }
    }
}
