using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Service.Resources;

/// <summary>
/// The application icons, read from AppIconResources.resx. Shaped like the class
/// ResXFileCodeGenerator writes. The table holds no icon yet (see the .resx), so
/// <see cref="AppIcon"/> is null until one is added.
/// </summary>
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[DebuggerNonUserCode]
[CompilerGenerated]
public class AppIconResources
{
    private static ResourceManager? _resourceManager;
    private static CultureInfo? _culture;

    internal AppIconResources()
    {
    }

    /// <summary>The resource manager over the embedded AppIconResources table.</summary>
    public static ResourceManager ResourceManager =>
        _resourceManager ??= new ResourceManager(
            "Google.Play.Games.Service.Resources.AppIconResources", typeof(AppIconResources).Assembly);

    /// <summary>The culture resources are looked up in; null means the current UI culture.</summary>
    public static CultureInfo? Culture
    {
        get => _culture;
        set => _culture = value;
    }

    /// <summary>The application icon, or null when the table holds none.</summary>
    public static Icon? AppIcon => (Icon?)ResourceManager.GetObject("AppIcon", _culture);
}
