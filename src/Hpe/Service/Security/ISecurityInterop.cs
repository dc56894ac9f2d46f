using System;

namespace Google.Hpe.Service.Security;

/// <summary>
/// Defines a callback that can server security signals service
/// and emulator in the same process.
/// </summary>
/// <param name="input">Input RPC request protobuf bytes.</param>
/// <param name="inputSize">Size of input RPC request protobuf bytes.</param>
/// <param name="output">Pointer to buffer where security signal service will write output protobuf bytes.</param>
/// <param name="outputSize">Size of output buffer.</param>
/// <returns>
/// Returns true if the security signal service successfully wrote response or error and false if an unknown failure occurred.
/// Warning: You should not return false unless you encountered an out of memory error or if the security signal service
/// has not yet been initialized.
/// </returns>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
public delegate bool SignalsCallback(
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)]
    byte[] input,
    int inputSize,
    [System.Runtime.InteropServices.Out]
    [System.Runtime.InteropServices.MarshalAs(
        System.Runtime.InteropServices.UnmanagedType.LPArray,
        SizeParamIndex = 3)]
    byte[] output,
    int outputSize);

/// <summary>
/// Structure holding rpc attempt and back off configuration.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public struct CallbackData
{
    /// <summary>
    /// Passed by reference to native code through SignalServerClientDataCallback; the sequential
    /// layout fixes field order, so fields must not be reordered, added or retyped without matching
    /// the native struct. Timeout for one RPC attempt.
    /// </summary>
    public long rpcTimeout;
    /// <summary>
    /// Number of attempts to retry a failed RPC.
    /// </summary>
    public int rpcRetryAttempts;
    /// <summary>
    /// Initial backoff between retry attempts, in milliseconds.
    /// </summary>
    public long rpcBackoffMs;
    /// <summary>
    /// Factor applied to the backoff after each retry; with 100 ms and 2.0, waits are 100, 200, 400
    /// ms.
    /// </summary>
    public double rpcBackoffMultiplier;
}

/// <summary>
/// Defines callback to get or refresh client data.
/// </summary>
/// <param name="callbackData">[Out] Callback data.</param>
/// <returns></returns>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
public delegate bool SignalServerClientDataCallback(ref CallbackData callbackData);

/// <summary>
/// Defines a callback that will support security signals Shapeshifter for IssueAndVerifySignalsResponse
/// </summary>
/// <param name="callbackTaskId">Opaque integer assocaited with each request.</param>
/// <param name="errorCode">Error code.</param>
/// <param name="rpcResponse">Serialized SignalsRpcResponse message</param>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
public delegate void IssueSignalsResponseCallback(
    int callbackTaskId,
    int errorCode,
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 3)]
    byte[] rpcResponse, int responseLen);

/// <summary>
/// Defines a callback that will support security signals Shapeshifter for ReportSignalsResponse
/// </summary>
/// <param name="callbackTaskId">Opaque integer assocaited with each request.</param>
/// <param name="errorCode">Error code.</param>
/// <param name="rpcResponse">Serialized SignalsRpcResponse message</param>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
public delegate void ReportSignalsResponseCallback(
    int callbackTaskId,
    int errorCode,
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 3)]
    byte[] rpcResponse, int responseLen);

/// <inheritdoc cref="ISecurityInterop"/>
public interface ISecurityInterop
{
    /// <summary>
    /// Shortcut to perform PSS initializations.
    /// </summary>
    /// <returns>Returns the opaque service client context handle on success, NULL on failure.</returns>
    IntPtr PssInitializeSecurityForService();

    /// <summary>
    /// Registers the security signal callback.
    /// </summary>
    /// <param name="context">The security signal service context pointer.</param>
    /// <param name="address">The security signal service callback address.</param>
    /// <returns>Returns true upon successful registration.</returns>
    bool RegisterServiceCallback(IntPtr context, SignalsCallback address);

    /// <summary>
    /// Calls a command with specified context.
    ///
    /// Supports commands:
    /// getsecuritysignals:
    ///     bytes: serialized <see cref="SecuritySignalServiceRequest"/>
    ///     input: the security challenge(base64 encoded -> [version][nonce])
    ///     output: populated with serialized <see cref="SecuritySignalServiceResponse"/>
    ///     outputLen: length of output buffer in bytes
    ///
    /// </summary>
    /// <param name="context">The security signal service context pointer.</param>
    /// <param name="bytes">Command-specific binary arguments.</param>
    /// <param name="bytesLen">Length of the binary argument buffer in bytes.</param>
    /// <param name="input">Command-specific UTF-16 string arguments.</param>
    /// <param name="output">Command-specific output buffer.</param>
    /// <param name="outputLen">Length of output buffer in bytes.</param>
    /// <returns>The written ByteCount of data or 0xFFFFFFFF on error.</returns>
    int CallWithContext(IntPtr context, byte[] bytes, int bytesLen, string input, byte[] output, uint outputLen);

    /// <summary>
    /// Shuts down the security service component.
    /// </summary>
    /// <param name="context">The security signal service context pointer.</param>
    /// <returns>Returns true upon successful Shutdown.</returns>
    bool Shutdown(IntPtr context);

    /// <summary>
    /// Creates a signal service client object to support singals service operations
    /// </summary>
    /// <param name="serverClientDataCallback"></param>
    /// <returns></returns>
    IntPtr CreateSignalServiceClient(
        SignalServerClientDataCallback serverClientDataCallback,
        Signals.SignalsServerCpp.EndpointType endpointType,
        IssueSignalsResponseCallback issueSignalsResponseCallback,
        ReportSignalsResponseCallback reportSignalsResponseCallback);

    /// <summary>
    /// Makes rpc request to issue and verify signals.
    /// </summary>
    /// <param name="signalServiceClient">The security signal client context pointer.</param>
    /// <param name="rpcRequest"> Serialized <see cref="Google.Hpe.Signals.V1.IssueSignalsRequest"/>.</param>
    /// <param name="token">Token passed along with the request.</param>
    /// <param name="callbackTaskId">Unique task id <see cref="IssueSignalsResponseCallback"/>.</param>
    void IssueAndVerifySignalsAsync(IntPtr signalServiceClient, byte[] rpcRequest, string token, int callbackTaskId);

    /// <summary>
    /// Makes rpc request to report signals.
    /// </summary>
    /// <param name="signalServiceClient">The security signal client context pointer.</param>
    /// <param name="rpcRequest"> Serialized <see cref="Google.Hpe.Signals.V1.ReportSignalsRequest"/>.</param>
    /// <param name="token">Token passed along with the request.</param>
    /// <param name="callbackTaskId">Unique task id <see cref="ReportSignalsResponseCallback"/>.</param>
    void ReportSignalsAsync(IntPtr signalServiceClient, byte[] rpcRequest, string token, int callbackTaskId);

    /// <summary>
    /// Shuts down the signal service client component.
    /// </summary>
    /// <param name="context">The security singal client context pointer.</param>
    /// <returns>Returns true upon successful Shutdown.</returns>
    bool ShutdownSignalServiceClient(IntPtr context);
}
