using System.Collections.Concurrent;
using System.Linq;
using Google.Hpe.Service.Instances;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.Instances;

public class InstancesModuleStateTests
{
    [Fact]
    public void InstancesAreKeyedByTheirIdAndTheForegroundIdFindsItsInstanceAfterSaving()
    {
        var first = new InstanceId("first");
        var second = new InstanceId("second");
        var state = new InstancesModuleState { ForegroundInstanceId = second };
        foreach (var id in new[] { first, second })
        {
            state.Instances[id] = new InstanceState
            {
                InstanceId = id,
                Associations = new InstanceAssociations
                {
                    Email = id.AsExplicitString() + "@example.com",
                    AndroidUserToken = new AndroidUserToken("token-" + id.AsExplicitString()),
                },
            };
        }

        var saved = PersistedInstancesModuleState.Parser.ParseFrom(
            new PersistedInstancesModuleState { State = state }.ToByteArray()).State;

        Assert.True(saved.ForegroundInstanceId == second);
        Assert.True(saved.Instances.TryGetValue(saved.ForegroundInstanceId, out InstanceState? foreground));
        Assert.Equal("second@example.com", foreground!.Associations.Email);
        Assert.True(foreground.InstanceId == second);
        Assert.Equal(new AndroidUserToken("token-second"), foreground.Associations.AndroidUserToken);

        // Callers iterate the map as (InstanceId, InstanceState) pairs and compare keys to ids.
        foreach ((InstanceId instanceId, InstanceState instanceState) in saved.Instances)
        {
            Assert.True(instanceId == instanceState.InstanceId);
        }
        Assert.Equal(first, saved.Instances.Single(i => i.Key.Equals(first)).Value.InstanceId);

        // Removing by id drops only that instance; no id means no instance.
        Assert.True(saved.Instances.Remove(second));
        Assert.False(saved.Instances.ContainsKey(second));
        Assert.True(saved.Instances.ContainsKey(new InstanceId(first.AsExplicitString())));
        Assert.False(saved.Instances.ContainsKey((InstanceId)null!));
    }

    [Fact]
    public void InstanceIdsAreEqualWhenTheirStringsAreSoAParsedIdFindsItsScope()
    {
        var id = new InstanceId("id");
        var parsed = InstanceId.Parser.ParseFrom(id.ToByteArray());
        var scopes = new ConcurrentDictionary<InstanceId, string>();
        scopes[id] = "scope";

        Assert.True(parsed == id);
        Assert.True(id != new InstanceId("other"));
        Assert.True(id != null);
        Assert.True(scopes.TryGetValue(parsed, out var found));
        Assert.Equal("scope", found);
        Assert.False(scopes.ContainsKey(new InstanceId("other")));
    }
}
