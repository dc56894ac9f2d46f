using Google.Hpe.Scoping;

namespace Google.Hpe.Scoping.Tests;

/// <summary>A plain scope for tests; <see cref="CreateActive"/> makes an active root.</summary>
internal sealed class TestScope : Scope
{
    public TestScope(string name)
        : base(name)
    {
    }

    public static TestScope CreateActive()
    {
        var root = new TestScope("root");
        root.Start();
        return root;
    }
}
