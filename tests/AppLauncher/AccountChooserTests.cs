using System.Reflection;
using Google.Hpe.Service.AppLauncher;
using Google.Hpe.Service.AppLibrary;
using Google.Hpe.Service.Instances;
using Google.Play.Games.Observables;
using Xunit;

namespace Google.Hpe.Service.Tests.AppLauncher;

/// <summary>
/// The launcher asks the chooser only when several libraries hold the app; the chooser must offer
/// just the accounts whose library holds it installed, and a closed chooser must be a user cancel
/// (the launcher's cancel result), not a "not installed" null.
/// </summary>
public class AccountChooserTests
{
    private const string Package = "com.example.game";

    [Fact]
    public async Task OffersAccountsWhoseLibraryHoldsTheAppInstalledAndTreatsNoPickAsCancel()
    {
        var appLibraryState = new AppLibraryModuleState();
        appLibraryState.AndroidGameLibraries.Add("a", Library("a", installed: true));
        appLibraryState.AndroidGameLibraries.Add("b", Library("b", installed: true));
        appLibraryState.AndroidGameLibraries.Add("c", Library("c", installed: false));
        var instancesState = new InstancesModuleState();
        foreach (var (id, email) in new[] { ("a", "a@x"), ("b", "b@x"), ("c", "c@x") })
        {
            instancesState.Instances.Add(id, new InstanceState
            {
                Associations = new InstanceAssociations { Email = email, AppLibraryId = new AppLibraryId(id) },
            });
        }

        var appLibraryModule = Answering<IAppLibraryModule>(
            "get_ObservableAppLibraryModuleState", new MutableObservable<AppLibraryModuleState>(appLibraryState));
        var instancesModule = Answering<IInstancesModule>(
            "get_ObservableState", new MutableObservable<InstancesModuleState>(instancesState));

        ChooserData? shown = null;
        AppLibraryId? pick = new("b");
        var chooser = new AccountChooser(appLibraryModule, instancesModule, (data, _) =>
        {
            shown = data;
            return Task.FromResult(pick!);
        });

        Assert.Equal(new AppLibraryId("b"), await chooser.ChooseAppLibraryAsync(Package, CancellationToken.None));
        Assert.Equal(new[] { "a@x", "b@x" }, shown!.Choices.Select(c => c.Email).OrderBy(e => e));

        pick = null;
        await Assert.ThrowsAsync<UserCanceledLaunchException>(
            () => chooser.ChooseAppLibraryAsync(Package, CancellationToken.None));
    }

    private static AndroidGameLibraryState Library(string id, bool installed)
    {
        var app = new SingleApp { PackageName = Package };
        if (installed)
        {
            app.InstalledApp = new LibraryApp();
        }
        else
        {
            app.Installing = new SingleApp.Types.Installing();
        }

        var library = new AndroidGameLibraryState { LibraryId = new AppLibraryId(id) };
        library.AndroidGames.Add(Package, app);
        return library;
    }

    private static T Answering<T>(string member, object answer) where T : class
    {
        var proxy = DispatchProxy.Create<T, Answer>();
        ((Answer)(object)proxy).Set(member, answer);
        return proxy;
    }

    /// <summary>A stand-in that answers one member and nothing else.</summary>
    public class Answer : DispatchProxy
    {
        private string _member = "";
        private object? _answer;

        public void Set(string member, object answer) => (_member, _answer) = (member, answer);

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.Name == _member ? _answer : null;
    }
}
