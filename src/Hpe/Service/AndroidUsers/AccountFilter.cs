using Google.Hpe.Service.V1;
using Google.Play.Games.Logging;

namespace Google.Hpe.Service.AndroidUsers {

/// <summary>
/// Decides whether the given account is accepted.
/// </summary>
internal delegate bool AccountFilter(Logger log, AccountInfo accountInfo);

}
