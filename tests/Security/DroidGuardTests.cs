using System.Text;
using Google.Hpe.Service.Security;
using Google.Hpe.Service.Security.DroidGuard;
using Google.Hpe.Service.Security.Signals;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Signals.V1;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Security;

[Collection(ProgramStages.Name)]
public sealed class DroidGuardTests
{
    /// <summary>
    /// Stands in for the native security library and the signals server behind it: issuance hands out a challenge
    /// for the request's nonce with no programs to run, and a report of that challenge is answered with a token
    /// made of its id.
    /// </summary>
    private sealed class SignalsServer : ISecurityInterop
    {
        private IssueSignalsResponseCallback? _issued;
        private ReportSignalsResponseCallback? _reported;

        public IntPtr CreateSignalServiceClient(SignalServerClientDataCallback serverClientDataCallback,
            SignalsServerCpp.EndpointType endpointType, IssueSignalsResponseCallback issueSignalsResponseCallback,
            ReportSignalsResponseCallback reportSignalsResponseCallback)
        {
            (_issued, _reported) = (issueSignalsResponseCallback, reportSignalsResponseCallback);
            return new IntPtr(1);
        }

        public void IssueAndVerifySignalsAsync(IntPtr signalServiceClient, byte[] rpcRequest, string token,
            int callbackTaskId)
        {
            var nonce = IssueSignalsRequest.Parser.ParseFrom(rpcRequest).Nonce;
            var payload = new Payload { Nonce = nonce, ChallengeId = "challenge for " + nonce };
            var response = new IssueSignalsResponse { PayloadProtoBytes = payload.ToByteString() }.ToByteArray();
            _issued!(callbackTaskId, 0, response, response.Length);
        }

        public void ReportSignalsAsync(IntPtr signalServiceClient, byte[] rpcRequest, string token, int callbackTaskId)
        {
            var challengeId = ReportSignalsRequest.Parser.ParseFrom(rpcRequest).ChallengeId;
            var response = new ReportSignalsResponse
                { Token = Convert.ToBase64String(Encoding.UTF8.GetBytes(challengeId)) }.ToByteArray();
            _reported!(callbackTaskId, 0, response, response.Length);
        }

        public bool ShutdownSignalServiceClient(IntPtr context) => true;

        public IntPtr PssInitializeSecurityForService() => throw new NotSupportedException();

        public bool RegisterServiceCallback(IntPtr context, SignalsCallback address) => throw new NotSupportedException();

        public int CallWithContext(IntPtr context, byte[] bytes, int bytesLen, string input, byte[] output,
            uint outputLen) => throw new NotSupportedException();

        public bool Shutdown(IntPtr context) => throw new NotSupportedException();
    }

    /// <summary>The guest's DroidGuard connections: the test connects one.</summary>
    private sealed class GuestConnections : IDroidGuardCommController
    {
        public event EventHandler<DroidGuardConnectionArgs>? ClientConnected;

        public void Connect(IDroidGuardCommController.IDroidGuardConnection connection) =>
            ClientConnected?.Invoke(this, new DroidGuardConnectionArgs(connection));

        public void StartListening(CancellationToken cancellationToken)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A guest connection that sends one request, keeps what it is sent and then disconnects.</summary>
    private sealed class GuestConnection : IDroidGuardCommController.IDroidGuardConnection
    {
        private byte[]? _request;

        public GuestConnection(byte[] request) => _request = request;

        public TaskCompletionSource<byte[]> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Id => 1;

        public Task<bool> SendAsync(byte[] buffer, int offset, int count)
        {
            Answer.TrySetResult(buffer[offset..(offset + count)]);
            return Task.FromResult(true);
        }

        public Task<int> ReceiveAsync(byte[] buffer, int offset, int count)
        {
            var request = Interlocked.Exchange(ref _request, null) ?? Array.Empty<byte>();
            request.CopyTo(buffer, offset);
            return Task.FromResult(request.Length);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    [Fact(Skip = Edition.ConsumerOnly)]
    public async Task AGuestsRequestIsAnsweredWithTheTokenTheSignalsServerGaveForItsNonce()
    {
        var guest = new GuestConnections();
        await using var provider = BssServiceProviderTests.Create(s =>
        {
            s.AddSingleton<IDroidGuardCommController>(guest);
            s.AddSingleton<ISecurityInterop>(new SignalsServer());
        });
        provider.GetService<IDroidGuardModule>();
        await ProgramStages.ActivateAllAsync();

        // A v1 request: magic 0xBA71, payload length 10, version 1, nonce 42.
        var request = new byte[16];
        BitConverter.GetBytes((ushort)0xBA71).CopyTo(request, 0);
        BitConverter.GetBytes(10).CopyTo(request, 2);
        BitConverter.GetBytes((ushort)1).CopyTo(request, 6);
        BitConverter.GetBytes(42UL).CopyTo(request, 8);
        var connection = new GuestConnection(request);
        guest.Connect(connection);

        var answer = await connection.Answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0x5742, BitConverter.ToUInt16(answer, 0));
        Assert.Equal("challenge for 42", Encoding.UTF8.GetString(answer, 6, BitConverter.ToInt32(answer, 2)));
    }
}
