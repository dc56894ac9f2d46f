namespace Google.Hpe.Service.Properties;

/// <summary>
/// Settings of the BsTrace tracing process. Read-only, each holding its default.
/// </summary>
public sealed class BsTraceSettings
{
    /// <summary>The one instance the code reads.</summary>
    public static BsTraceSettings Default { get; } = new();

    /// <summary>The BsTrace executable.</summary>
    public string BsTraceExecutable { get; } = @"..\emulator\bstrace.exe";

    /// <summary>Whether tracing starts as soon as BsTrace connects.</summary>
    public bool EnableStartupTracing { get; } = false;

    /// <summary>Whether BsTrace runs even without internal settings on.</summary>
    public bool ForceEnableBsTrace { get; } = false;

    /// <summary>The trace configuration sent with a start request; empty uses BsTrace's own.</summary>
    public string TraceConfig { get; } = "";
}
