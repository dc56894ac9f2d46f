using Google.Hpe.Service.Accounts;
using Google.Hpe.Service.Keystore;
using Google.Hpe.Service.Tests.Service;
using Google.Hpe.Service.Tests.Support;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Encryption;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.Encryption;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Google.Hpe.Service.Tests.Keystore;

[Collection(RemoteServersCollection.Name)]
public class UserdataKeyTests
{
    private readonly RemoteServersStandIn _servers;

    public UserdataKeyTests(RemoteServersStandIn servers) => _servers = servers;

    [Fact]
    public async Task TheUserdataKeyIsBackedUpOnTheServerAndComesBackFromItWhenItsFileIsGone()
    {
        byte[] key;
        IBattlestarEnvironment machine;
        IByteEncryptionManager windowsProtection;
        await using (var provider = BssServiceProviderTests.Create(null, _servers.FlagsOverrideArg))
        {
            await ProgramStages.ActivateAllAsync();
            machine = provider.GetService<IBattlestarEnvironment>();
            windowsProtection = provider.GetService<IByteEncryptionManager>();
            await _servers.SignInAsForegroundAsync(provider);
            var keystore = provider.GetService<IKeystoreModule>();
            key = (await (await RunningProgram.ActiveAsync(keystore.Controller)).GetKeyAsync(EncryptionKeyType.SecureEnvKey, default)).KeyBytes;
            var debug = await RunningProgram.ActiveAsync(keystore.DebugController);
            for (var i = 0; i < 300 && !debug.GetBackupStatus(EncryptionKeyType.SecureEnvKey).IsBackedUpRemote; i++)
                await Task.Delay(100);
            Assert.True(debug.GetBackupStatus(EncryptionKeyType.SecureEnvKey).IsBackedUpRemote);
            // The key file is lost, then the program exits.
            await debug.DeleteLocalKeyFileAsync(EncryptionKeyType.SecureEnvKey);
            await provider.GetService<IStatePersister>().FinalizePersistenceAsync();
        }

        // The next start on the same machine, where the PC id service kept the PC's id.
        await using (var provider = BssServiceProviderTests.Create(s =>
                     {
                         s.AddSingleton(machine);
                         s.AddSingleton(windowsProtection);
                     }, _servers.FlagsOverrideArg))
        {
            var keystore = await RunningProgram.ActiveAsync(provider.GetService<IKeystoreModule>().Controller);

            Assert.Equal(key, (await keystore.GetKeyAsync(EncryptionKeyType.SecureEnvKey, default)).KeyBytes);
        }
    }
}
