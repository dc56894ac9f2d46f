/*
 * Reports unhandled exceptions through a crash reporter and, for fatal ones, passes an exit code
 * to a callback. SetUp stores the callback, launches the Crashpad handler when the launch
 * arguments enable crash reporting, and registers HandleUnhandledException with
 * UnobservedExceptionHandler. Exceptions that are fatal by type, or that arrive while the process
 * is terminating, are recorded as crashes and passed on with an HRESULT. Other exceptions are
 * recorded only as simulated crashes.
 */
using System;
using System.Runtime.InteropServices;

using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.CrashUploader.Api;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.Launch
{
  using Scoping;

  /// <summary>
  /// Monitors for crashed exceptions in the app and reports them.
  /// </summary>
  public sealed class CrashMonitor
  {
    private static readonly Logger _log = Logger.ForEnclosingType();
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IBssCrashReporter _crashReporter;
    private readonly LaunchArgs _launchArgs;
    /// <summary>
    /// This is set only after LaunchCrashpadHandler returns without throwing. Both record paths
    /// check it, so they never call into a reporter that was not launched.
    /// </summary>
    private AtomicBoolean _crashReporterInitialized = new AtomicBoolean { Value = false };
    /// <summary>
    /// This stays null until SetUp stores it. SetUp's guard against being called twice depends on
    /// this field being non-null afterwards.
    /// </summary>
    private Action<IScopeInvalidationReason, int> _logServiceExitCodeAndDisposeRecorderFunc;

    public CrashMonitor(
      IBattlestarEnvironment battlestarEnvironment,
      IBssCrashReporter crashReporter,
      LaunchArgs launchArgs)
    {
      _battlestarEnvironment = battlestarEnvironment;
      _crashReporter = crashReporter;
      _launchArgs = launchArgs;
    }

    public void SetUp(Action<IScopeInvalidationReason, int> logServiceExitCodeAndDisposeRecorderFunc)
    {
      Check.True(_logServiceExitCodeAndDisposeRecorderFunc == null, "Cannot set up twice");
      _logServiceExitCodeAndDisposeRecorderFunc = logServiceExitCodeAndDisposeRecorderFunc;

      // If crash reporting is disabled, or if launching the handler throws, the flag stays false
      // and every later record attempt only logs an error.
      if (_launchArgs.IsCrashReportEnabled)
      {
        try
        {
          _crashReporter.LaunchCrashpadHandler();
          _crashReporterInitialized.GetAndSet(true);
        }
        catch (Exception ex)
        {
          _log.Error($"Failed to initialize CrashReportWatcher: {ex:full}");
        }
      }

      var appName = _battlestarEnvironment.ProductName + " Service";
      const bool handleAlreadySet = false;
      Action<Exception, bool> handleUnhandledException = HandleUnhandledException;

      UnobservedExceptionHandler.Initialize(appName, handleAlreadySet, null, null, handleUnhandledException);
    }

    private void HandleUnhandledException(Exception ex, bool isTerminating)
    {
      // When isTerminating is true, the fatal path is taken even for exception types that
      // IsFatalException does not flag.
      if (IsFatalException(ex) || isTerminating)
      {
        TryRecordFatalException(ex);
      }
      else
      {
        TryRecordSimulatedCrash(ex);
      }
    }

    private static bool IsFatalException(Exception exception)
    {
      switch (exception)
      {
        case SEHException _:
        case AccessViolationException _:
        case OutOfMemoryException _:
        case NullReferenceException _:
          // These serious exceptions indicate bad state so we should exit to avoid
          // further follow on exceptions from propagating session state.
          return true;
        default:
          return false;
      }
    }

    private void TryRecordFatalException(Exception ex)
    {
      // Report the crash.
      if (_crashReporterInitialized.Value)
      {
        try
        {
          _log.Info($"recording crash for: {ex}");
          _crashReporter.RecordCrash(ex);
        }
        catch (Exception e)
        {
          _log.Error($"Unable to record crash: {e:full}");
        }
      }
      else
      {
        _log.Error($"Unable to record crash as crash reporter not initialized: {ex}");
      }

      // Get the HResult associated with this exception and translate 0 to -1.
      // Zero could be confusing given it indicates success.
      var hr = Marshal.GetHRForException(ex);
      // For example, an exception whose HResult is 0 yields exit code -1, while any nonzero
      // HRESULT is passed through unchanged.
      if (hr == 0)
      {
        hr = -1;
      }

      // The callback gets an AppCrashingReason wrapping the exception; if it is null, the ?.
      // operator skips the call.
      _logServiceExitCodeAndDisposeRecorderFunc?.Invoke(new AppCrashingReason(ex), hr);
    }

    private void TryRecordSimulatedCrash(Exception ex)
    {
      if (_crashReporterInitialized.Value)
      {
        try
        {
          _log.Info($"recording simulated crash for: {ex}");
          // The description uses only the short type name, for example "Unobserved exception
          // InvalidOperationException", and the full exception is passed alongside it.
          _crashReporter.RecordSimulatedCrash($"Unobserved exception {ex.GetType().Name}", ex);
        }
        catch (Exception e)
        {
          _log.Error($"Unable to record simulated crash: {e:full}");
        }
      }
      else
      {
        _log.Error($"Unable to record simulated crash as crash reporter not initialized: {ex}");
      }
    }
  }
}
