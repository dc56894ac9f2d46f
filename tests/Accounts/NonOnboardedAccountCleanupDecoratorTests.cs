using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Accounts.Auth;
using Google.Hpe.Service.Accounts.Storage;
using Google.Play.Games.Service.Recorder;
using Xunit;
using EncryptedAccount = Google.Hpe.Service.Accounts.PersistedAccountsState.Types.EncryptedAccount;

namespace Google.Hpe.Service.Tests.Accounts;

public sealed class NonOnboardedAccountCleanupDecoratorTests
{
    private readonly InMemoryAccountsStorage _storage = new();
    private readonly RecordingRevoker _revoker = new();

    [Fact]
    public async Task AmongSeveralAccountsTheNonOnboardedOnesAreDroppedSavedAndRevoked()
    {
        _storage.State = StateOf(
            new EncryptedAccount { Email = "done@example.com", IsOnboarded = true, RefreshToken = "keep" },
            new EncryptedAccount { Email = "half@example.com", IsOnboarded = false, RefreshToken = "drop" });

        var loaded = CreateDecorator().LoadInitialState();

        Assert.Equal(new[] { "done@example.com" }, loaded.Accounts.Keys);
        Assert.Equal(new[] { "done@example.com" }, _storage.Saved!.Accounts.Keys);
        Assert.Equal("drop", await _revoker.Revoked.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void ALoneNonOnboardedAccountIsKeptAndNothingIsSaved()
    {
        _storage.State = StateOf(new EncryptedAccount { Email = "half@example.com", IsOnboarded = false, RefreshToken = "t" });

        var loaded = CreateDecorator().LoadInitialState();

        Assert.Equal(new[] { "half@example.com" }, loaded.Accounts.Keys);
        Assert.Null(_storage.Saved);
        Assert.False(_revoker.Revoked.Task.IsCompleted);
    }

    private NonOnboardedAccountCleanupDecorator CreateDecorator() =>
        new NonOnboardedAccountCleanupDecorator.Factory(new LocalRecorderModule(), _revoker).Create(_storage);

    private static PersistedAccountsState StateOf(params EncryptedAccount[] accounts)
    {
        var state = new PersistedAccountsState();
        foreach (var account in accounts)
        {
            state.Accounts[account.Email] = account;
        }

        return state;
    }

    private sealed class InMemoryAccountsStorage : IAccountsStorage
    {
        public PersistedAccountsState State { get; set; } = new();

        public PersistedAccountsState? Saved { get; private set; }

        public PersistedAccountsState LoadInitialState() => State.Clone();

        public Task SaveStateAsync(PersistedAccountsState state)
        {
            Saved = state.Clone();
            return Task.CompletedTask;
        }
    }

    private sealed class RecordingRevoker : IRefreshTokenRevoker
    {
        public TaskCompletionSource<string> Revoked { get; } = new();

        public Scope HostScope => null!;

        public Task<bool> RevokeAsync(string refreshToken)
        {
            Revoked.TrySetResult(refreshToken);
            return Task.FromResult(true);
        }
    }
}
