/*
 * Request for a DroidGuard check that holds the nonce as decimal text and a user id, which
 * defaults to 0.
 */
namespace Google.Hpe.Service.Security.DroidGuard
{
    public class DroidGuardRequest
    {
        public string Nonce { get; }
        public int UserId { get; }

        public DroidGuardRequest(ulong nonce) : this(nonce, 0) { }

        public DroidGuardRequest(ulong nonce, int userId)
        {
            // For example, a nonce of 42UL is stored as "42".
            Nonce = nonce.ToString();
            UserId = userId;
        }

        public DroidGuardRequest(BattlestarHostIntegrityRequest request) :
            this((ulong)request.Nonce, request.User) { }
    }
}
