/*
 * Forwards requests to issue and verify signals, and to report them, to a native signals server,
 * gating each call on that server through WhenActive. The constructor stores and adopts the
 * server, and both async methods then reuse it.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Signals.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Security.Signals
{
    /// <summary>
    /// <para>Module that passes requests to issue and verify signals, and to report signals, to the native signals
    /// server while it is active.</para>
    /// </summary>
    public class SignalsServerModule : Module<EmulatorCompatible, GooglePlayGames>, ISignalsServerModule
    {
        private readonly SignalsServerCpp _signalsServerCpp;

        public SignalsServerModule(SignalsServerCpp signalsServerCpp)
        {
            _signalsServerCpp = signalsServerCpp.NotNull();
            // Adopt receives the same instance that was just null-checked and stored in the field.
            Adopt(signalsServerCpp);
        }

        public async Task<RpcResponseOrError<IssueSignalsResponse>> IssueAndVerifySignalsAsync(
            IssueSignalsRequest request, SignalsContext context)
        {
            // The lambda ignores its argument and passes request and context through unchanged.
            return await WhenActive(_signalsServerCpp)
                .AsyncReturn(_ => _signalsServerCpp.IssueAndVerifySignalsAsync(request, context));
        }

        public async Task<RpcResponseOrError<ReportSignalsResponse>> ReportSignalsAsync(ReportSignalsRequest request,
            SignalsContext context)
        {
            return await WhenActive(_signalsServerCpp)
                .AsyncReturn(_ => _signalsServerCpp.ReportSignalsAsync(request, context));
        }
    }
}
