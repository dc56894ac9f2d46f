using System.Collections.Concurrent;
using Google.Play.Games.Service.AndroidUsers.API;
using Google.Protobuf;
using Xunit;

namespace Google.Hpe.Service.Tests.AndroidUsers;

public class AndroidUserTokenTests
{
    [Fact]
    public void TokensAreEqualWhenTheirUniqueIdsAre()
    {
        var token = AndroidUserToken.FromNewGuid();
        var parsed = AndroidUserToken.Parser.ParseFrom(token.ToByteArray());

        Assert.True(parsed == token);
        Assert.False(parsed != token);
        Assert.True(AndroidUsersConstants.SystemUserToken == AndroidUsersConstants.SystemUserToken);
        Assert.True(AndroidUserToken.EmptyToken == new AndroidUserToken(""));
        Assert.True(token != AndroidUserToken.FromNewGuid());
        Assert.True(token != AndroidUsersConstants.SystemUserToken);
        Assert.True(token != AndroidUserToken.EmptyToken);
        Assert.True(token != null);

        var scopes = new ConcurrentDictionary<AndroidUserToken, string>();
        scopes.TryAdd(token, "user");
        Assert.True(scopes.TryGetValue(parsed, out var found));
        Assert.Equal("user", found);
        Assert.False(scopes.TryAdd(parsed, "repeated"));
    }

    [Fact]
    public void MapOfAndroidUsersIsKeyedByTheTokensUniqueIdAndGivesTheTokenBack()
    {
        var token = AndroidUserToken.FromNewGuid();
        var state = new AndroidUsersState();
        state.AndroidUsers[token] = new AndroidUsersState.Types.AndroidUser { Email = "user@example.com" };

        Assert.True(state.AndroidUsers.ContainsKey(new AndroidUserToken(token.AsExplicitString())));
        Assert.False(state.AndroidUsers.ContainsKey(AndroidUsersConstants.SystemUserToken));

        var (key, androidUser) = Assert.Single(state.AndroidUsers);
        AndroidUserToken tokenFromKey = key;
        Assert.Equal(token, tokenFromKey);
        Assert.Equal("user@example.com", androidUser.Email);
    }
}
