/*
 * Loads pss.dll from the emulator runtime directory on first use and forwards each
 * ISecurityInterop call to the native export of the same name. The constructor only records the
 * environment and sets up a Lazy that runs Initialize. Every wrapper calls EnsureInitialized
 * first, so the library is loaded by full path before any DllImport stub runs. The stubs name the
 * library only by file name, so that earlier load lets them bind to the module already loaded from
 * the runtime directory rather than searching for it. Native contexts and client handles come back
 * as opaque IntPtr values, which callers pass back into later calls such as Shutdown or
 * ShutdownSignalServiceClient.
 */
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Google.Hpe.Service.Security
{
    /// <summary>
    /// A C# wrapper around pss.dll native methods
    /// </summary>
    /// <remarks>
    /// This class is not thread-safe.
    /// </remarks>
    public class SecurityInterop : ISecurityInterop
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IBattlestarEnvironment _environment;
        /// <summary>
        /// Holds the module handle from LoadLibrary and is created on the first access to Value.
        /// With Lazy's default thread-safe mode, Initialize runs at most once.
        /// </summary>
        private readonly Lazy<IntPtr> _pssDll;

        public SecurityInterop(IBattlestarEnvironment environment)
        {
            _environment = environment;
            // Nothing is loaded here, so constructing the object never touches the file system. A
            // missing DLL shows up only on the first wrapper call.
            _pssDll = new Lazy<IntPtr>(Initialize);
        }

        private IntPtr Initialize()
        {
            _log.Info($"Initializing");
            // Builds the full path as EmulatorRuntimeDir combined with pss.dll, so the load does
            // not depend on the DLL search order.
            string pssDllPath = Path.Combine(_environment.EmulatorRuntimeDir, NativeMethods.FileName);

            IntPtr handle = Kernel32NativeMethods.Instance.LoadLibrary(pssDllPath);
            // LoadLibrary reports failure with a zero handle rather than an exception, so it is
            // turned into a DllNotFoundException here. Lazy caches that exception and rethrows it
            // on every later access to Value, so a failed load is not retried.
            if (handle == IntPtr.Zero)
            {
                throw new DllNotFoundException($"DLL not found: {pssDllPath}");
            }
            return handle;
        }

        private void EnsureInitialized()
        {
            // Reading Value forces Initialize on the first call and does nothing afterwards. The
            // discard only makes this side effect explicit.
            _ = _pssDll.Value;
        }

        #region DLL methods wrappers

        /// <summary>
        /// The returned IntPtr is opaque to this class and is passed back to the native side
        /// unchanged by the other wrappers.
        /// </summary>
        IntPtr ISecurityInterop.PssInitializeSecurityForService()
        {
            EnsureInitialized();
            return NativeMethods.PssInitializeSecurityForService();
        }

        /// <summary>
        /// The delegate is marshaled as a function pointer, and that pointer does not keep the
        /// delegate alive. The caller must hold a reference to the delegate for as long as native
        /// code may invoke it.
        /// </summary>
        bool ISecurityInterop.RegisterServiceCallback(IntPtr context,
                                                      SignalsCallback address)
        {
            EnsureInitialized();
            return NativeMethods.RegisterServiceCallback(context, address);
        }

        /// <summary>
        /// bytesLen and outputLen are passed exactly as given and are not derived from the arrays,
        /// so they must not exceed the arrays' real lengths. input goes out as a null-terminated
        /// ANSI string, and output is filled in place by the native call.
        /// </summary>
        int ISecurityInterop.CallWithContext(IntPtr context,
                                             byte[] bytes,
                                             int bytesLen,
                                             string input,
                                             byte[] output,
                                             uint outputLen)
        {
            EnsureInitialized();
            return NativeMethods.CallWithContext(context, bytes, bytesLen, input, output, outputLen);
        }

        bool ISecurityInterop.Shutdown(IntPtr context)
        {
            EnsureInitialized();
            return NativeMethods.Shutdown(context);
        }

        /// <summary>
        /// All three callbacks are marshaled as function pointers, so the same lifetime rule as in
        /// RegisterServiceCallback applies to each of them. The returned handle is the one the
        /// async calls and ShutdownSignalServiceClient take.
        /// </summary>
        IntPtr ISecurityInterop.CreateSignalServiceClient(
            SignalServerClientDataCallback serverClientDataCallback,
            SignalsServerCpp.EndpointType endpointType,
            IssueSignalsResponseCallback issueSignalsResponseCallback,
            ReportSignalsResponseCallback reportSignalsResponseCallback)
        {
            EnsureInitialized();
            return NativeMethods.CreateSignalServiceClient(
                serverClientDataCallback, endpointType, issueSignalsResponseCallback, reportSignalsResponseCallback);
        }

        /// <summary>
        /// This call returns nothing. callbackTaskId is passed through unchanged to the native
        /// side.
        /// </summary>
        void ISecurityInterop.IssueAndVerifySignalsAsync(
            IntPtr signalServiceClient, byte[] rpcRequest, string token, int callbackTaskId)
        {
            EnsureInitialized();
            NativeMethods.IssueAndVerifySignalsAsync(signalServiceClient, rpcRequest, token, callbackTaskId);
        }

        void ISecurityInterop.ReportSignalsAsync(
            IntPtr signalServiceClient, byte[] rpcRequest, string token, int callbackTaskId)
        {
            EnsureInitialized();
            NativeMethods.ReportSignalsAsync(signalServiceClient, rpcRequest, token, callbackTaskId);
        }

        bool ISecurityInterop.ShutdownSignalServiceClient(IntPtr context)
        {
            EnsureInitialized();
            return NativeMethods.ShutdownSignalServiceClient(context);
        }

        #endregion

        /// <summary>
        /// A helper class to encapsulate native method to no-throw static class
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Used both by the DllImport attributes and by the explicit load path in Initialize,
            /// so the two always name the same file.
            /// </summary>
            public const string FileName = "pss.dll";

            [DllImport(FileName, EntryPoint = "PssInitializeSecurityForService")]
            public static extern IntPtr PssInitializeSecurityForService();

            /// <summary>
            /// U1 reads the native return as a single byte, where zero maps to false. Without it,
            /// the marshaler would read a four-byte BOOL.
            /// </summary>
            [DllImport(FileName, EntryPoint = "RegisterServiceCallback")]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool RegisterServiceCallback(
                IntPtr context, [MarshalAs(UnmanagedType.FunctionPtr)] SignalsCallback address);

            [DllImport(FileName, EntryPoint = "CallWithContext")]
            public static extern int CallWithContext(IntPtr context,
                [In] byte[] bytes,
                int bytes_len,
                [MarshalAs(UnmanagedType.LPStr)] string input,
                [Out] byte[] output,
                UInt32 output_len);

            [DllImport(FileName, EntryPoint = "Shutdown")]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool Shutdown(IntPtr context);

            /// <summary>
            /// SizeParamIndex pairs each array with the int argument just before it.
            /// </summary>
            [DllImport(FileName, EntryPoint = "VerifyPublicKey")]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool VerifyPublicKey(int payload_size,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] payload,
                                                      int signature_size,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] signature,
                                                      int public_key_size,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)]byte[] public_key);

            [DllImport(FileName, EntryPoint = "CreateSignalServiceClient")]
            public static extern IntPtr CreateSignalServiceClient(
                [MarshalAs(UnmanagedType.FunctionPtr)] SignalServerClientDataCallback serverClientDataCallback,
                SignalsServerCpp.EndpointType endpointType,
                [MarshalAs(UnmanagedType.FunctionPtr)] IssueSignalsResponseCallback issueSignalsResponseCallback,
                [MarshalAs(UnmanagedType.FunctionPtr)] ReportSignalsResponseCallback reportSignalsResponseCallback);

            /// <summary>
            /// rpcRequest is marshaled as a plain byte array with no separate length argument, and
            /// token is marshaled as an ANSI string.
            /// </summary>
            [DllImport(FileName, EntryPoint = "IssueAndVerifySignalsAsync")]
            public static extern void IssueAndVerifySignalsAsync(
                IntPtr signalServiceClient, byte[] rpcRequest,
                [MarshalAs(UnmanagedType.LPStr)] string token, int callbackTaskId);

            [DllImport(FileName, EntryPoint = "ReportSignalsAsync")]
            public static extern void ReportSignalsAsync(
                IntPtr signalServiceClient, byte[] rpcRequest,
                [MarshalAs(UnmanagedType.LPStr)] string token, int callbackTaskId);

            [DllImport(FileName, EntryPoint = "ShutdownSignalServiceClient")]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool ShutdownSignalServiceClient(IntPtr context);
        }
    }
}
