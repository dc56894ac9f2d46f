namespace Google.Hpe.Service.AppSession
{
  /// <summary>
  /// Record gives value equality: same package and exit code compare equal.
  /// </summary>
  public record EmulatorCrashDuringGameplayArgs(string PackageName, int ExitCode);
}
