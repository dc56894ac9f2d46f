/*
 * Marker reason type: a singleton reason declaring no members of its own.
 */
using Google.Hpe.Scoping;

namespace Google.Hpe.Service
{
  public class ForceUpdateRequestedReason : SingletonReason<ForceUpdateRequestedReason>
  {
  }
}
