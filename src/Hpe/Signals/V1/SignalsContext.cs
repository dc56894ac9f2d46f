namespace Google.Hpe.Signals.V1
{
    /// <summary>
    /// The account and Android user a signals request is made for.
    /// </summary>
    public sealed partial class SignalsContext
    {
        /// <summary>
        /// A context for Android user <paramref name="userId"/>; a null <paramref name="email"/> (no account)
        /// leaves the email empty.
        /// </summary>
        public SignalsContext(string? email, int userId) : this()
        {
            Email = email ?? "";
            UserId = userId;
        }
    }
}
