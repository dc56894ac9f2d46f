using Google.Hpe.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class ContinueWithAsyncTests
{
    [Fact]
    public async Task ChainedWorkRunsInOrderAndAFailedLinkDoesNotStopTheNext()
    {
        var gate = new TaskCompletionSource();
        var ran = new List<string>();

        var chain = gate.Task.ContinueWithAsync(() => { ran.Add("first"); throw new InvalidOperationException(); });
        chain = chain.ContinueWithAsync(() => { ran.Add("second"); return Task.CompletedTask; });
        Assert.Empty(ran);

        gate.SetResult();
        await chain;

        Assert.Equal(new[] { "first", "second" }, ran);
    }
}
