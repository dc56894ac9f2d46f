using Google.Hpe.Service.Tests.Support;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Recorder.API;
using Xunit;

namespace Google.Hpe.Service.Tests.Metrics;

public class RecorderLoggerExtensionsTests
{
    private static (BattlestarEventCode Code, RecordDetails Details) SingleSimpleEvent(ISimpleRecorder recorder)
    {
        var call = Assert.Single(CallRecorder.Of(recorder).Calls);
        Assert.Equal(nameof(ISimpleRecorder.LogInstantEvent), call.Method);
        return ((BattlestarEventCode)call.Args[0]!, (RecordDetails)call.Args[1]!);
    }

    [Fact]
    public void MetricsAndDurationsTravelInACopyOfTheDetails_ClampedTo32Bits()
    {
        var callerDetails = new RecordDetails { PackageDetails = new PackageDetails { PackageName = "a.b" } };

        var recorder = CallRecorder.Of<ISimpleRecorder>();
        recorder.LogInstantEventWithMetric(BattlestarEventCode.ForegroundTime, 42, callerDetails);
        var (code, details) = SingleSimpleEvent(recorder);
        Assert.Equal(BattlestarEventCode.ForegroundTime, code);
        Assert.Equal(42, details.MetricValue);
        Assert.Equal("a.b", details.PackageDetails.PackageName);
        Assert.Equal(0, callerDetails.MetricValue);

        var durations = CallRecorder.Of<ISimpleRecorder>();
        durations.LogDurationEvent(BattlestarEventCode.LifecycleStageDurationRunning, 5_000_000_000L);
        Assert.Equal(int.MaxValue, SingleSimpleEvent(durations).Details.MetricValue);

        var perPackage = CallRecorder.Of<ISimpleRecorder>();
        perPackage.LogInstantEventWithMetric(BattlestarEventCode.ForegroundTime, 7, "c.d");
        Assert.Equal("c.d", SingleSimpleEvent(perPackage).Details.PackageDetails.PackageName);
    }

    [Fact]
    public void ErrorTypesAreTheDescriptor_PassedToAFullLoggerAsOne_AndInTheDetailsOtherwise()
    {
        var logger = CallRecorder.Of<IRecorderLogger>();
        logger.LogInstantEventWithDescriptor(BattlestarEventCode.AUTH_BRIDGE_READ_ACCOUNTS_STATE_ERROR,
            errorType: AuthBridgeErrorType.ReadCredentialsError);
        var call = Assert.Single(CallRecorder.Of(logger).Calls);
        Assert.Equal(nameof(IRecorderLogger.LogInstantEventWithDescriptor), call.Method);
        Assert.Equal((long)AuthBridgeErrorType.ReadCredentialsError, call.Args[1]);

        var simple = CallRecorder.Of<ISimpleRecorder>();
        simple.LogInstantEventWithDescriptor(BattlestarEventCode.SERVICE_BINDING_ADDING_EXTERNAL_ACCOUNT_ERROR,
            errorType: 9, details: new RecordDetails { BssAccountsDetails = new BssAccountsDetails { NumAccounts = 2 } });
        var (_, details) = SingleSimpleEvent(simple);
        Assert.Equal(9, details.EventDescriptor);
        Assert.Equal(2, details.BssAccountsDetails.NumAccounts);
    }
}
