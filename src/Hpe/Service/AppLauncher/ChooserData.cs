using System.Collections.Generic;
using Google.Hpe.Service.AppLibrary;

namespace Google.Hpe.Service.AppLauncher
{
    /// <summary>
    /// What the account chooser dialog offers: the app being launched and, for each library that
    /// holds it installed, the library and the email of the account it belongs to.
    /// </summary>
    internal sealed record ChooserData(
        string PackageName, IReadOnlyList<(AppLibraryId LibraryId, string Email)> Choices);
}
