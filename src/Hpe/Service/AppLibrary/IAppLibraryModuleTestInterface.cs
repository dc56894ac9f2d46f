using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;

namespace Google.Hpe.Service.AppLibrary {

  /// <summary>
  /// An interface for the app library module that is visible for testing only
  /// </summary>
  internal interface IAppLibraryModuleTestInterface : IAppLibraryModule, IModule<Runnable>, IScopeHost {

    /// <summary>
    /// See parent.
    /// Only use this for tests of the App Library module.
    /// It removes a property, which is appropriate in tests but not elsewhere.
    /// </summary>
    AppLibraryModuleState GetModuleStateIgnoringUnpublishedStatus();
  }
}
