using Google.Hpe.Scoping;
using Google.Hpe.Service.Accounts;

namespace Google.Play.Games.Service.PcGameLibrary.Api
{
    /// <summary>
    /// Creates, finds and cleans up the PC game libraries of the module. Each library is bound to
    /// the account scope it was created or recreated with.
    /// </summary>
    public interface IPcGameLibraryModuleController
    {
        /// <summary>
        /// The scope of the library with the given ID; invalidated when there is no such library.
        /// </summary>
        Scoped<IPcGameLibraryController> GetPcGameLibrary(PcGameLibraryId pcGameLibraryId);

        /// <summary>
        /// Creates a new, empty library for the account. A null ID (with an invalidated scope)
        /// means the library could not be created.
        /// </summary>
        (PcGameLibraryId, Scoped<IPcGameLibraryController>) CreateNewPcGameLibrary(
            Scoped<IAccountController> accountScope);

        /// <summary>
        /// Recreates the scope of a persisted library, bound to the given account scope.
        /// </summary>
        void RecreatePcGameLibraryScope(
            PcGameLibraryId pcGameLibraryId, Scoped<IAccountController> accountScope);

        /// <summary>
        /// Removes the libraries whose scope was not recreated, i.e. that no instance links to.
        /// </summary>
        void CleanUpUnlinkedPcGameLibraries();
    }
}
