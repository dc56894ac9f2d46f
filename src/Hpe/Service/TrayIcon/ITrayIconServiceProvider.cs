using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Service.HardwareInformation.PageFile;
using Google.Hpe.Service.KiwiEmulator.AdvancedSettings;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.GoogleDesktopServices;
using Jab;

namespace Google.Hpe.Service.TrayIcon
{
    /// <summary>
    /// The tray icon of the edition built (the consumer's, or the developer edition's), started with the Visible stage,
    /// and the debug windows and settings dialogs its menu opens. WPF objects: imported by <see cref="IWpfServiceProvider"/>.
    /// </summary>
    [ServiceProviderModule]
    [Import(typeof(EagerServiceRegistrations))]
    [Import(typeof(ProdEdition))]
    [Import(typeof(DevEdition))]
    [Singleton(typeof(IGdsDebugWindowModule), typeof(GdsDebugWindowModule))]
    [Singleton(typeof(PageFileControlUiModel))]
    [Singleton(typeof(FootprintControlsSettingsUiModel))]
    [Singleton(typeof(IFootprintControlsSettings), typeof(FootprintControlsSettings))]
    [Singleton(typeof(PartnerTracking.IPartnerTrackingModule), typeof(PartnerTracking.PartnerTrackingModule))]
    public interface ITrayIconServiceProvider
    {
        /// <summary>The consumer edition's tray, left out of the developer edition's container.</summary>
        [ServiceProviderModule]
        [Singleton(typeof(ITrayIconModule), typeof(TrayIconModule))]
        public static class ProdEdition
        {
        }

        /// <summary>The developer edition's tray, left out of the consumer edition's container.</summary>
        [ServiceProviderModule]
        [Singleton(typeof(ITrayIconModule), typeof(DevTrayIconModule))]
        public static class DevEdition
        {
        }

        [ServiceProviderModule]
        [Transient(typeof(IEagerService<Visible>), Factory = nameof(TrayIconModuleAsEagerService))]
        public static class EagerServiceRegistrations
        {
            /// <summary>
            /// Exposes the singleton tray icon as an eager service, so that it shows with the Visible stage.
            /// </summary>
            public static IEagerService<Visible> TrayIconModuleAsEagerService(ITrayIconModule trayIconModule) =>
                (IEagerService<Visible>)trayIconModule;
        }
    }
}
