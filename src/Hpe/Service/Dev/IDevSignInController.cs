namespace Google.Hpe.Service.Dev
{
    /// <summary>
    /// Provides sign-in & sign-out controls to the UI when dev-sign-in module is in scope.
    /// </summary>
    public interface IDevSignInController
    {
        /// <summary>
        /// This is called when "Launch Emulator with Sign-in" button is clicked.
        /// </summary>
        void LaunchEmulatorWithSignIn();

        /// <summary>
        /// This is called when "Sign out and Sign in" is clicked.
        /// </summary>
        void SignOutAndSignIn();
    }
}
