/*
 * Holds an auth-code outcome: either a code with HasError false, or no code with HasError true and
 * a ForceSignIn flag; the default value reads as success with a null code.
 */
namespace Google.Hpe.Service.Accounts.Auth
{
    public struct AndroidAuthCodeResult
    {
        internal AndroidAuthCodeResult(bool forceSignIn)
        {
            this.HasError = true;
            this.ForceSignIn = forceSignIn;
            this.AndroidAuthCode = null;
        }

        internal AndroidAuthCodeResult(string androidAuthCode)
        {
            this.AndroidAuthCode = androidAuthCode;
            this.HasError = false;
            this.ForceSignIn = false;
        }

        internal string AndroidAuthCode { get; }

        internal bool HasError { get; }

        internal bool ForceSignIn { get; }
    }
}
