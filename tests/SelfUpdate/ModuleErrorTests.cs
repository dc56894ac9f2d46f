using System.Runtime.InteropServices;
using Google.Hpe.Service.SelfUpdate;
using Xunit;

namespace Google.Hpe.Service.Tests.SelfUpdate;

public class ModuleErrorTests
{
    [Fact]
    public void TheExceptionKeptInTheState_SurvivesCloningAsTheUiReadsIt()
    {
        // The self-update status text shows a COM error's HResult, and any other error's message.
        var state = new SelfUpdateState { ModuleError = new ModuleError { Exception = new COMException("denied", -2147024891) } };
        var comError = state.Clone().ModuleError.Exception;
        Assert.Equal(-2147024891, Assert.IsType<COMException>(comError).HResult);

        state.ModuleError = new ModuleError { Exception = new InvalidOperationException("broken") };
        var plainError = state.Clone().ModuleError.Exception;
        Assert.IsNotType<COMException>(plainError);
        Assert.Equal("broken", plainError.Message);
    }
}
