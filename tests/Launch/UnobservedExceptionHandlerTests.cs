using System;
using System.Collections.Generic;
using Google.Hpe.Service.Launch;
using Xunit;

namespace Google.Hpe.Service.Tests.Launch;

public sealed class UnobservedExceptionHandlerTests
{
    [Fact]
    public void PassesExceptionsNotIgnoredToTheCallbackAndSurvivesAFailingCallback()
    {
        var handled = new List<(string, bool)>();
        var logged = new List<string>();
        // handleAlreadySet keeps the process-wide events out of the test.
        UnobservedExceptionHandler.Initialize("Test", handleAlreadySet: true,
            ignoreException: e => e is OperationCanceledException,
            logMessage: logged.Add,
            handleException: (e, terminating) =>
            {
                handled.Add((e.Message, terminating));
                if (e.Message == "throw")
                {
                    throw new InvalidOperationException("callback failed");
                }
            });

        UnobservedExceptionHandler.HandleException(new InvalidOperationException("a"), isTerminating: true);
        UnobservedExceptionHandler.HandleException(new OperationCanceledException("ignored"), isTerminating: false);
        UnobservedExceptionHandler.HandleException(new Exception("throw"), isTerminating: false);

        Assert.Equal(new[] { ("a", true), ("throw", false) }, handled);
        Assert.Contains(logged, m => m.Contains("callback failed"));
        Assert.DoesNotContain(logged, m => m.Contains("ignored"));
    }
}
