using System;
using Google.Hpe.Utils;
using Xunit;

namespace Google.Hpe.Service.Tests.Utils;

public class RequireCheckTests
{
    [Fact]
    public void RequireNotNull_ThrowsArgumentNullNamingTheArgument()
    {
        object? dependency = null;

        var fromStatic = Assert.Throws<ArgumentNullException>(() => Require.NotNull(dependency));
        var fromExtension = Assert.Throws<ArgumentNullException>(() => dependency.RequireNotNull());
        var fromNameof = Assert.Throws<ArgumentNullException>(() => Require.NotNull(dependency, nameof(dependency)));
        var fromNotNull = Assert.Throws<ArgumentNullException>(() => dependency.NotNull());

        Assert.Equal("dependency", fromStatic.ParamName);
        Assert.Equal("dependency", fromNotNull.ParamName);
        Assert.Equal("dependency", fromExtension.ParamName);
        Assert.Equal("dependency", fromNameof.ParamName);
        var value = new object();
        Assert.Same(value, Require.NotNull(value));
        Assert.Same(value, value.RequireNotNull());
    }

    [Fact]
    public void RequireNotEmpty_RejectsNullAndEmptyWithTheGivenMessage()
    {
        var empty = Assert.Throws<ArgumentException>(() => Require.NotEmpty("", "Path is required."));
        Assert.StartsWith("Path is required.", empty.Message);
        Assert.Throws<ArgumentException>(() => Require.NotEmpty(null));
        Assert.Throws<ArgumentException>(() => ((string?)null).RequireNotEmpty());
        Assert.Equal("a", Require.NotEmpty("a"));
    }

    [Fact]
    public void RequireTrueAndFalse_ThrowArgumentExceptionWithMessage()
    {
        Require.True(true);
        Require.False(false);

        var notTrue = Assert.Throws<ArgumentException>(() => Require.True(false, "must hold"));
        var notFalse = Assert.Throws<ArgumentException>(() => Require.False(true, message: "must not hold"));

        Assert.Equal("must hold", notTrue.Message);
        Assert.Equal("must not hold", notFalse.Message);
    }

    [Fact]
    public void CheckFailures_ThrowCheckExceptionAsInvalidOperation()
    {
        Check.True(true);
        Assert.Equal("x", Check.NotEmpty("x"));

        var failedTrue = Assert.Throws<CheckException>(() => Check.True(false, "Scope must be valid."));
        Assert.Equal("Scope must be valid.", failedTrue.Message);
        Assert.IsAssignableFrom<InvalidOperationException>(failedTrue);

        object? state = null;
        var failedNotNull = Assert.Throws<CheckException>(() => Check.NotNull(state, "Module not ready"));
        Assert.Equal("Module not ready", failedNotNull.Message);
        Assert.Throws<CheckException>(() => Check.NotEmpty(""));
    }
}
