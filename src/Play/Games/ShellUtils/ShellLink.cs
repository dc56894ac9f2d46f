using System.Runtime.InteropServices;

namespace Google.Play.Games.ShellUtils;

/// <summary>The Windows Shell's shell link class (CLSID_ShellLink); it implements <see cref="IShellLinkW"/> and IPersistFile.</summary>
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
