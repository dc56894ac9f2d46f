namespace Google.Hpe.Service {

/// <summary>
/// These are consts, so any code that tests them is fixed when compiled.
/// </summary>
internal static class BuildTimeConstants {
  // Some constants defined and used throughout BSS.

  internal const bool IsEngLocal = false;
  internal const bool IsInternalBuild = false;
  internal const bool IsNexus = false;
  // The developer emulator is a build of its own: the build property DevEmulator=true makes it; the default is the
  // production program.
#if DEV_EMULATOR
  internal const bool IsDevEmulator = true;
#else
  internal const bool IsDevEmulator = false;
#endif
  internal const string ApplicationSuffix = "";
  internal static readonly string FlatHomeDir;
}

}
