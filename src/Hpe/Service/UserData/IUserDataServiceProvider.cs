using Jab;

namespace Google.Hpe.Service.UserData
{
    /// <summary>
    /// Registration of the user data module: one instance owns the emulator's user data image and its stored state.
    /// </summary>
    [ServiceProviderModule]
    [Singleton(typeof(IUserDataModule), typeof(UserDataModule))]
    public interface IUserDataServiceProvider
    {
    }
}
