using Google.Hpe.Scoping;
using Google.Hpe.Scoping.Multimoduling;

namespace Google.Hpe.Service.Adb {
  // TestIt.IgnoreDependencyChecks
  public interface IAdbModule : IModuleWithController<IAdbController> {
    // A scoped (re-creatable) AdbController object that can connect to the guest via ADB and perform commands.
    // Everything in BSS except AdbModule and AdbController should use this property to perform ADB commands.
    Scoped<IAdbController> AdbController { get; }
    Scoped<IAdbController> IModuleWithController<IAdbController>.GetController() => AdbController;
    // Whether we should be attempting to connect to the guest VM via ADB.
    bool Enabled { get; }
    // The port on which the ADB server should run.
    int AdbPort { get; }
    // The port on which external ADB connections (e.g. debugging with Android Studio) should proxy through to the guest.
    int AdbProxyPort { get; }
  }
}
