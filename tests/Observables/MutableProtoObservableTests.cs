using Google.Play.Games.Observables;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace Google.Hpe.Service.Tests.Observables;

public class MutableProtoObservableTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public void ReadersAndMutatorsWorkOnClones()
    {
        var observable = new MutableProtoObservable<Struct>(new Struct());

        observable.GetCurrentState().Fields["read"] = Value.ForBool(true);
        using (observable.Mutate(out var state))
        {
            state.Fields["mutated"] = Value.ForBool(true);
            Assert.Empty(observable.GetCurrentState().Fields);
        }

        Assert.Equal(new[] { "mutated" }, observable.GetCurrentState().Fields.Keys);
    }

    [Fact]
    public async Task SplitChildAndParentShareThePart()
    {
        var parent = new MutableProtoObservable<Struct>(new Struct());
        var child = parent.SplitControl(s => s.Fields["user"], Value.ForString("new"));
        Assert.Equal("new", parent.GetCurrentState().Fields["user"].StringValue);

        var parentSaw = parent.WaitUntil(s => s.Fields["user"].StringValue == "from child", Timeout);
        Assert.True(child.Mutate(value =>
        {
            value.StringValue = "from child";
            return true;
        }));
        Assert.True(await parentSaw.WaitAsync(Timeout));

        var childSaw = child.WaitUntil(v => v.StringValue == "from parent", Timeout);
        using (parent.Mutate(out var state))
        {
            state.Fields["user"] = Value.ForString("from parent");
            state.Fields["other"] = Value.ForNumber(1);
        }

        Assert.True(await childSaw.WaitAsync(Timeout));
        Assert.Equal("from parent", child.GetCurrentState().StringValue);
    }

    [Fact]
    public void ReturningControlKeepsOrClearsThePartAndCallsBack()
    {
        var parent = new MutableProtoObservable<Struct>(new Struct
        {
            Fields = { ["kept"] = Value.ForNumber(1), ["cleared"] = Value.ForNumber(2) },
        });
        var returns = new List<(object Context, object Return)>();
        var kept = parent.SplitControl(s => s.Fields["kept"], null, (c, r) => returns.Add((c, r)), "kept-token");
        var cleared = parent.SplitControl(s => s.Fields["cleared"], null, (c, r) => returns.Add((c, r)), "cleared-token");

        kept.ReturnControlToParent(ReturnControlMode.KeepState, "done");
        cleared.ReturnControlToParent(ReturnControlMode.ClearState);
        cleared.ReturnControlToParent(ReturnControlMode.ClearState);

        Assert.Equal(new[] { "kept" }, parent.GetCurrentState().Fields.Keys);
        Assert.Equal(new (object, object)[] { ("kept-token", "done"), ("cleared-token", null!) }, returns);

        // A returned child keeps its last state but no longer changes the parent.
        using (kept.Mutate(out var value))
        {
            value.NumberValue = 5;
        }

        Assert.Equal(5, kept.GetCurrentState().NumberValue);
        Assert.Equal(1, parent.GetCurrentState().Fields["kept"].NumberValue);
    }

    [Fact]
    public void SplitOfAMessageFieldReadsAndWritesTheField()
    {
        var parent = new MutableProtoObservable<Value>(new Value { StructValue = new Struct() });
        var child = parent.SplitControl(v => v.StructValue);

        using (child.Mutate(out var state))
        {
            state.Fields["x"] = Value.ForBool(true);
        }

        Assert.True(parent.GetCurrentState().StructValue.Fields["x"].BoolValue);
    }
}
