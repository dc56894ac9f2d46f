using System;
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Launch {
// This signal indicates that Client process crashed in some observable manner based on communication with client.
// Child goals that tie to it can then cleanly shutdown upon crash.
public record AppCrashingReason(Exception Exception) : IScopeInvalidationReason {
  /// <summary>
  /// Replaces the record's generated property listing with a short crash message.
  /// </summary>
  public override string ToString() {
    // A null exception leaves just the prefix.
    return $"App crashing: {Exception}";
  }
}
}
