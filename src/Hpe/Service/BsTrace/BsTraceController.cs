/*
 * Launches the BsTrace executable as a child process linked by two named pipes and exchanges trace
 * datagrams with it. ConnectAsync must run first. It creates the pipes, passes their raw handle
 * values on the command line, starts the process, and waits for the child to open the message
 * transport before marking the controller connected. StartTracingAsync and StopTracingAsync write
 * datagrams over that shared transport, and StopTracingAsync streams the chunked reply into a
 * file. GetEmulatorConfiguration exposes the process ID and emulator pipe name only once the
 * controller is connected.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Service.Ipc;
using Google.Hpe.Service.Properties;
using Google.Hpe.Service.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Microsoft.Win32.SafeHandles;


namespace Google.Hpe.Service.BsTrace
{
    public class BsTraceController : ScopeHosted, IBsTraceController
    {
        private static readonly Play.Games.Logging.Logger _log = Play.Games.Logging.Logger.ForEnclosingType();
        private readonly INamedPipeService _namedPipeServiceRef;
        private readonly BsTraceProcessWrapper _processWrapper;
        private readonly DatagramWireProtocol _wireProtocol;
        /// <summary>
        /// Random per launch; it reaches the emulator through GetEmulatorConfiguration.
        /// </summary>
        private string _emulatorToBsTracePipeName;
        /// <summary>
        /// Stays false until the child has opened the transport and any startup tracing request has
        /// been sent, so GetEmulatorConfiguration returns null during that window.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Set by ConnectAsync; the tracing methods write and read on it, so they rely on
        /// ConnectAsync having run first.
        /// </summary>
        private IMessageTransport _messageTransport;

        public BsTraceController(IJobObject jobObjectRef, INamedPipeService namedPipeServiceRef)
        {
            _processWrapper = new BsTraceProcessWrapper(jobObjectRef);
            _namedPipeServiceRef = Require.NotNull(namedPipeServiceRef);
            _wireProtocol = new DatagramWireProtocol("BsTraceDatagramProtocol");
        }

        public async Task ConnectAsync()
        {
            // A repeat call while the process is running keeps the existing pipes and connection
            // untouched.
            if (_processWrapper.IsRunning)
            {
                return;
            }
            _connected = false;

            // A fresh GUID per launch keeps this pipe name distinct from those of earlier or
            // parallel launches.
            _emulatorToBsTracePipeName = $"bstrace-emulator-ipc-{Guid.NewGuid()}";
            _log.Info($"Launching BsTrace....");
            SafePipeHandle serviceToBsTracePipeHandle = _namedPipeServiceRef.CreateProcessInheritableNamedPipe(
                _emulatorToBsTracePipeName,
                1);

            string bsTraceToServicePipeName = $"service-bstrace-ipc-{Guid.NewGuid()}";
            var pipePair =
                _namedPipeServiceRef.CreateSecureNamedPipePair(bsTraceToServicePipeName);

            // Create the command line that is passed on to BsTrace.exe
            string processArgs = $" --producer_proxy_pipe_handle={serviceToBsTracePipeHandle.DangerousGetHandle()}" +
                                $" --consumer_handle={pipePair.ServerHandle.DangerousGetHandle()}";

            // Marking the handles invalid stops the SafeHandle wrappers from closing them, so the
            // OS handles whose values went into the arguments above stay open for the child.
            serviceToBsTracePipeHandle.SetHandleAsInvalid();
            pipePair.ServerHandle.SetHandleAsInvalid();
            _messageTransport = pipePair.MessageTransport;

            // Launch BsTrace process
            try
            {
                _processWrapper.ProcessArgs = processArgs;
                _processWrapper.Start();
            }
            catch (Exception e)
            {
                _log.Error($"Error launching BsTrace: {e}");
                // On launch failure the method returns normally and the controller stays
                // unconnected, so GetEmulatorConfiguration keeps returning null.
                return;
            }

            // Wait for the BsTrace process to connect over the named pipe.
            // Note that this is necessary to ensure that traces are not lost - every trace written to the named pipe
            // before BsTrace connects to the server side is dropped.
            await _messageTransport.OpenAsync();

            // When startup tracing is enabled, the start request goes out before the controller
            // reports itself connected.
            if (BsTraceSettings.Default.EnableStartupTracing)
            {
                await StartTracingAsync();
            }

            _connected = true;
        }

        public BsTraceConfiguration? GetEmulatorConfiguration()
        {
            if (!_processWrapper.IsRunning || !_connected)
            {
                return null;
            }

            return new BsTraceConfiguration
            {
                BsTraceProcessId = _processWrapper.ProcessId,
                EmulatorToBsTracePipeName = _emulatorToBsTracePipeName
            };
        }

        public async Task<bool> StartTracingAsync()
        {
            Datagram startRequest = new Datagram
            {
                StartTraceRequest = new StartTraceRequest
                {
                    TraceConfig = BsTraceSettings.Default.TraceConfig,
                }
            };

            try
            {
                // The write is cancelled through the hosting scope's invalidation token, and any
                // failure is logged and reported as false rather than thrown.
                await _wireProtocol.WriteAsync(_messageTransport, startRequest, HostInvalidationToken);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to send BsTrace StartTracing: {e:full}");
                return false;
            }

            return true;
        }

        public async Task<bool> StopTracingAsync(string outputTracePath, Google.Protobuf.ByteString guestTrace)
        {
            Datagram stopRequest = new Datagram
            {
                StopTraceRequest = new StopTraceRequest
                {
                    GuestTraceData = guestTrace
                }
            };

            try
            {
                await _wireProtocol.WriteAsync(_messageTransport, stopRequest, HostInvalidationToken);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to send BsTrace StopTracing message: {e:full}");
                return false;
            }

            Datagram response;
            // FileMode.Create makes a new file or truncates an existing one before the first reply
            // is read.
            using var file = new FileStream(outputTracePath, FileMode.Create);
            try
            {
                response = await _wireProtocol.ReadAsync(_messageTransport, HostInvalidationToken);
            }
            catch (OperationCanceledException)
            {
                _log.Warn($"Failed to send BsTrace StopTracing message: BsTraceController is being disposed.");
                return false;
            }

            // BsTrace returned empty response.
            if (response.StopTraceResponse.TraceData.Length <= 0 && !response.StopTraceResponse.HasMore)
            {
                // Reached only when the first reply has no data and no further chunks; a reply
                // with empty data but HasMore set still enters the loop.
                return false;
            }

            // Each reply carries one chunk. For example, three replies with HasMore true, true,
            // false write three chunks in order and then stop.
            while (true)
            {
                int bytesToRead = response.StopTraceResponse.TraceData.Length;
                await file.WriteAsync(response.StopTraceResponse.TraceData.ToByteArray(), 0, bytesToRead);

                if (!response.StopTraceResponse.HasMore)
                {
                    break;
                }
                try
                {
                    // Unlike the first read, every exception here ends the transfer with false.
                    response = await _wireProtocol.ReadAsync(_messageTransport, HostInvalidationToken);
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to read BsTrace StopTracing response: {e:full}");
                    return false;
                }
            }

            _log.Info($"Successfully received trace from BsTrace: {outputTracePath}");
            return true;
        }
    }
}
