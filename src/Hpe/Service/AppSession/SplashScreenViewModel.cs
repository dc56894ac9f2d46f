/*
 * Builds the values a splash screen binds to while the application or a game starts. The
 * constructor sets every value once. ApplicationName is always set. For a game launch it also sets
 * the title, the architecture flag, the logo and the promo texts from the request. Otherwise those
 * stay at their defaults (false, null, None). ProgressValue is the only value that changes after
 * construction, and a failed logo load is logged and leaves HasAppLogo false.
 */
using Google.Hpe.Service.AppLibrary;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.WpfUtils.ViewModels;
using System.Windows.Media.Imaging;
using Google.Hpe.Service.V1;
using System;

namespace Google.Hpe.Service.AppSession
{
    public class SplashScreenViewModel : BindableBase
    {
        public enum PromoMessageType
        {
            None,
            Gdc2025Full,
            Gdc2025Reduced,
            DealsWeek
        }

        private static readonly Logger _log = Logger.ForEnclosingType();

        private int _progressValue;
        private readonly PromoMessageType _promoMessageType;

        public SplashScreenViewModel(LaunchGameRequest launchGameRequest, PromoMessageType promoMessageType, AndroidGameLibraryUtils androidGameLibraryUtils, IBattlestarEnvironment battlestarEnvironment)
        {
            ApplicationName = battlestarEnvironment.ApplicationName;
            if (launchGameRequest.IsGameLaunch())
            {
                IsGameLaunch = true;
                PackageTitle = launchGameRequest.Title;
                // The raw Architecture value is cast to AndroidAbi, so the flag is true only for
                // X86 or X8664 and false for every other ABI.
                RequiresIntelBranding = (AndroidAbi)launchGameRequest.Architecture == AndroidAbi.X86 || (AndroidAbi)launchGameRequest.Architecture == AndroidAbi.X8664;
                AppLogo = GetAppLogo(androidGameLibraryUtils.GetLogoFilePath(launchGameRequest.PackageName, AppLibraryId.FromRequest(launchGameRequest)));
                // GetAppLogo returns null on any load failure, so this flag tells the view whether
                // there is an image to show.
                HasAppLogo = AppLogo != null;

                // The field is set only inside this branch. Outside a game launch it keeps its
                // default, None, so HasPromoMessage is false.
                _promoMessageType = promoMessageType;
                PromoHeadingText = _promoMessageType switch
                {
                    PromoMessageType.Gdc2025Full => StringResources.PlayPointsPromoHeading,
                    PromoMessageType.Gdc2025Reduced => StringResources.ReducedPlayPointsPromoHeading,
                    PromoMessageType.DealsWeek => StringResources.DealsWeekHeading,
                    _ => null,
                };

                // Both Gdc2025 types share one caption and differ only in heading. None and
                // unlisted values give null.
                PromoCaptionText = _promoMessageType switch
                {
                    PromoMessageType.Gdc2025Full => StringResources.PlayPointsPromoText,
                    PromoMessageType.Gdc2025Reduced => StringResources.PlayPointsPromoText,
                    PromoMessageType.DealsWeek => StringResources.DealsWeekText,
                    _ => null,
                };
            }
        }

        public string ApplicationName { get; }
        public bool IsGameLaunch { get; }
        public string PackageTitle { get; }
        public bool RequiresIntelBranding { get; }
        public BitmapImage AppLogo { get; }
        public bool HasAppLogo { get; }
        public bool HasPromoMessage => _promoMessageType != PromoMessageType.None;
        public string PromoHeadingText { get; }
        public string PromoCaptionText { get; }

        public int ProgressValue
        {
            get => _progressValue;
            // Changes go through SetProperty instead of a plain assignment.
            set => SetProperty(ref _progressValue, value);
        }

        private static BitmapImage GetAppLogo(string appLogoFilePath)
        {
            try
            {
                BitmapImage appLogo = new BitmapImage();
                appLogo.BeginInit();
                appLogo.UriSource = new Uri(appLogoFilePath);
                // OnLoad reads the whole image during EndInit, so load errors are raised inside
                // this try.
                appLogo.CacheOption = BitmapCacheOption.OnLoad;
                appLogo.EndInit();
                return appLogo;
            }
            catch
            {
                // Any exception, including a null or malformed path rejected by new Uri, becomes a
                // warning and a null logo instead of propagating.
                _log.Warn($"Couldn't load {appLogoFilePath}");
                return null;
            }
        }
    }
}
