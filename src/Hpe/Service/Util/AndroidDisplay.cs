/*
 * Computes the aspect ratio and size of an Android guest display from a host display size, the
 * app's declared orientation and optional aspect-ratio and resolution limits. GetAvailableSettings
 * first picks a ratio with GetPreferredDisplayRatio: portrait always gets 9:16, and anything else
 * gets the closest allowed landscape ratio. It then builds an ascending list of candidate sizes
 * from the fixed resolution heights, clipped to the host and the limits, and rounds each width
 * down to a multiple of 8. Each instance holds one ratio and size, built from a host size, a short
 * side or a named resolution. When deriving sizes, the Native ratio is treated as 16:9.
 */
namespace Google.Hpe.Service.Util
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using KiwiVmState = Service.V1.KiwiVmState;
    using DisplayRatio = Service.V1.KiwiVmState.Types.DisplayRatio;
    using App = Service.V1.App;

    using Google.Hpe.Service.V1;
    using Google.Hpe.Utils;
    using Google.Play.Games.Logging;

    public class AndroidDisplay
    {
        /// <summary>
        /// Both means the app accepts either orientation and is resolved from the host size in
        /// GetPreferredDisplayRatio; Unknown falls through to the landscape path with a warning.
        /// </summary>
        public enum ScreenOrientation
        {
            Unknown,
            Landscape,
            Portrait,
            Both
        }

        /// <summary>
        /// Declared from lowest to highest height, and ResolutionsLowToHigh depends on that order
        /// to produce an ascending size list.
        /// </summary>
        public enum Resolution
        {
            QuarterHD540p,
            HD720p,
            FullHD1080p,
            QuadHD1440p,
            UltraHD2160p,
        }

        /// <summary>
        /// Bounds are pixel heights; a null bound falls back to the lowest or highest resolution
        /// height in GetAvailableDisplaySizes.
        /// </summary>
        public struct ResolutionLimit
        {
            public int? Min;
            public int? Max;
        }

        public struct AvailableSettings
        {
            public DisplayRatio DisplayRatio;
            public List<DisplaySize> DisplaySizeList;

            /// <summary>
            /// Takes the last size whose height is within the cap, which is the largest only
            /// because DisplaySizeList is ascending; Last throws InvalidOperationException when no
            /// size qualifies, e.g. a 540p cap when every size is taller.
            /// </summary>
            public DisplaySize LargestDisplaySizeWithCap(Resolution? highestResolution = null)
            {
                var maxHeight = GetHeight(highestResolution ?? Resolution.UltraHD2160p);
                return DisplaySizeList.Last(size => size.Height <= maxHeight);
            }
        }

        /// <summary>
        /// The host size alone decides orientation, so a portrait host gets 9:16 and a landscape
        /// host gets the closest landscape ratio with no limit applied.
        /// </summary>
        public AndroidDisplay(DisplaySize size)
        {
            var orientation = size.IsLandscape()
                ? ScreenOrientation.Landscape
                : ScreenOrientation.Portrait;
            DisplayRatio = GetPreferredDisplayRatio(size, orientation);
            DisplaySize = size;
        }

        /// <summary>
        /// The short side becomes the height for a landscape ratio and the width for every other
        /// ratio.
        /// </summary>
        public AndroidDisplay(DisplayRatio displayRatio, int shortestWindowSize)
        {
            DisplayRatio = displayRatio;
            DisplaySize = InferDisplaySizeFromShortSide(displayRatio, shortestWindowSize);
        }

        /// <summary>
        /// Width is the resolution height times the ratio's float value, rounded; for a ratio whose
        /// ToFloat is about 1.778, 720p gives 1280x720.
        /// </summary>
        public AndroidDisplay(DisplayRatio displayRatio, Resolution resolution)
        {
            DisplayRatio = displayRatio;
            DisplaySize = InferDisplaySizeFromHeight(displayRatio, GetHeight(resolution));
        }

        public DisplaySize DisplaySize { get; }

        public DisplayRatio DisplayRatio { get; }

        public static AvailableSettings GetAvailableSettings(DisplaySize hostDisplaySize,
            App.Types.ScreenOrientation appScreenOrientation, App.Types.AspectRatioLimit aspectRatioLimit = null,
            ResolutionLimit resolutionLimit = new ResolutionLimit(), bool enable4kUhdResolution = false)
        {

            // The aspect-ratio limit only matters when this resolves to landscape, since portrait
            // returns 9:16 without looking at it.
            var displayRatio = GetPreferredDisplayRatio(hostDisplaySize, ConvertScreenOrientation(appScreenOrientation),
                aspectRatioLimit);
            // Masking with ~0x07 clears the low three bits, e.g. width 1366 becomes 1360; heights
            // are left as they are, so the stored ratio can drift slightly.
            var displaySizeList = GetAvailableDisplaySizes(
                displayRatio,
                hostDisplaySize,
                resolutionLimit,
                enable4kUhdResolution).Select(size => new DisplaySize { Width = size.Width & ~0x07, Height = size.Height });

            return new AvailableSettings
            {
                DisplayRatio = displayRatio,
                DisplaySizeList = displaySizeList.ToList()
            };
        }

        /// <summary>
        /// Picks the StaticDpi entry whose Resolution is nearest the display height, keeping the
        /// earlier entry on a tie because OrderBy is stable. It returns the landscape or portrait
        /// DPI from that entry to match the display, or 0 when nothing is recommended. For example,
        /// entries at 720 and 1080 with a height of 1000 pick the 1080 entry.
        /// </summary>
        public static int GetRecommendedDisplayDensity(DisplaySize displaySize,
            KiwiVmState.Types.GuestDisplayDensity recommendedDisplayDensity)
        {
            var staticDpiList = recommendedDisplayDensity?.StaticDpi;
            if (staticDpiList == null || staticDpiList.Count == 0)
            {
                _log.Warn($"No Android display density recommended");
                return 0;
            }

            var closestResolutionDpi = staticDpiList.OrderBy(
                dpi =>
                    Math.Abs(dpi
                        .Resolution - displaySize
                        .Height)).First();

            return displaySize.IsLandscape()
                ? closestResolutionDpi.LandscapeModeDpi
                : closestResolutionDpi.PortraitModeDpi;
        }

        /// <summary>
        /// FullUserDeprecated and any value not listed map to Unknown.
        /// </summary>
        public static ScreenOrientation ConvertScreenOrientation(
            App.Types.ScreenOrientation screenOrientation)
        {
            switch (screenOrientation)
            {
                case Service.V1.App.Types.ScreenOrientation.SensorLandscape:
                case Service.V1.App.Types.ScreenOrientation.ReverseLandscape:
                case Service.V1.App.Types.ScreenOrientation.UserLandscape:
                case Service.V1.App.Types.ScreenOrientation.LockedLandscape:
                    return ScreenOrientation.Landscape;

                case Service.V1.App.Types.ScreenOrientation.SensorPortrait:
                case Service.V1.App.Types.ScreenOrientation.ReversePortrait:
                case Service.V1.App.Types.ScreenOrientation.UserPortrait:
                case Service.V1.App.Types.ScreenOrientation.LockedPortrait:
                    return ScreenOrientation.Portrait;

                case Service.V1.App.Types.ScreenOrientation.FullSensor:
                case Service.V1.App.Types.ScreenOrientation.FullUser:
                case Service.V1.App.Types.ScreenOrientation.Sensor:
                case Service.V1.App.Types.ScreenOrientation.Unspecified:
                case Service.V1.App.Types.ScreenOrientation.User:
                case Service.V1.App.Types.ScreenOrientation.Behind:
                case Service.V1.App.Types.ScreenOrientation.NoSensor:
                    return ScreenOrientation.Both;

                case Service.V1.App.Types.ScreenOrientation.FullUserDeprecated:
                default:
                    return ScreenOrientation.Unknown;
            }
        }

        /// <summary>
        /// Scales size down, keeping its own proportions, so that it fits in a box twice
        /// initialSize in each dimension; a size already inside the box is returned unchanged.
        /// Integer division truncates the scaled side.
        /// </summary>
        public static DisplaySize RefineDisplaySize(DisplaySize size, DisplaySize initialSize)
        {
            var originalSize = Require.NotNull(initialSize);

            // Doubling the original size in both dimensions. So that existing aspect ratio is preserved,
            // and also the higher resolution the app will ask for
            originalSize.Width *= 2;
            originalSize.Height *= 2;

            // Constraining size within 2x resolution bounding box
            if (size.Width > originalSize.Width || size.Height > originalSize.Height)
            {
                var w = size.Width;
                var h = size.Height;
                // Cross-multiplying compares size's width/height with the box's without floats,
                // which decides the binding side. With initial 640x360 the box is 1280x720; for
                // 1920x1200, 1280*1200 exceeds 720*1920, so the else branch gives width
                // 720*1920/1200 = 1152 and height 720.
                if (originalSize.Width * h <= originalSize.Height * w)
                {
                    size.Width = originalSize.Width;
                    size.Height = (originalSize.Width * h) / w;
                }
                else
                {
                    size.Width = (originalSize.Height * w) / h;
                    size.Height = originalSize.Height;
                }
            }
            return size;
        }

        /// <summary>
        /// Enum.GetValues returns values ordered by their underlying numbers, which here matches
        /// declaration order, low to high.
        /// </summary>
        private static IEnumerable<Resolution> ResolutionsLowToHigh()
        {
            return Enum.GetValues(typeof(Resolution)).Cast<Resolution>();
        }

        private static Resolution LowestResolution()
        {
            return Resolution.QuarterHD540p;
        }

        /// <summary>
        /// Without the 4K flag the default cap is 1080p, so 1440p and 2160p can appear only through
        /// an explicit Max.
        /// </summary>
        private static Resolution HighestResolution(bool enable4kUhdResolution)
        {
            return enable4kUhdResolution
                ? Resolution.UltraHD2160p
                : Resolution.FullHD1080p;
        }

        /// <summary>
        /// Throws for any value outside the declared enum members.
        /// </summary>
        private static int GetHeight(Resolution resolution)
        {
            switch (resolution)
            {
                case Resolution.QuarterHD540p:
                    return 540;
                case Resolution.HD720p:
                    return 720;
                case Resolution.FullHD1080p:
                    return 1080;
                case Resolution.QuadHD1440p:
                    return 1440;
                case Resolution.UltraHD2160p:
                    return 2160;
                default:
                    throw new ArgumentOutOfRangeException(nameof(resolution),
                        $"Unexpected resolution value: {resolution}");
            }
        }

        /// <summary>
        /// Returns the list of display size options, sorted by increasing resolution.
        /// </summary>
        /// <param name="hostDisplaySize">
        /// Currently we should not produce display sizes that exceed host display resolution.
        /// And we should not produce more than 2x display resolution,
        /// according to https://developer.android.com/guide/practices/screens_support.html#SupportingResolutions
        /// </param>
        private static IEnumerable<DisplaySize> GetAvailableDisplaySizes(DisplayRatio displayRatio,
            DisplaySize hostDisplaySize, ResolutionLimit resolutionLimit, bool enable4kUhdResolution)
        {
            var min = resolutionLimit.Min ?? GetHeight(LowestResolution());
            var max = resolutionLimit.Max ?? GetHeight(HighestResolution(enable4kUhdResolution));

            // Contradictory limits are not an error: a single 540p-high size is returned, ignoring
            // both the limits and the host size.
            if (min > max)
            {
                _log.Warn($"No available resolution found given limits ", $"[{resolutionLimit.Min},{resolutionLimit.Max}]");
                return new[] { InferDisplaySizeFromHeight(displayRatio, GetHeight(LowestResolution())) };
            }

            var maxWidth = hostDisplaySize.Width;
            var minHeight = min;
            // The height cap is the smaller of the host height and the limit; the width cap is the
            // host width alone.
            var maxHeight = Math.Min(hostDisplaySize.Height, max);

            // Each fixed resolution height becomes a size at the chosen ratio, and only those
            // inside the host width and the height range are kept, still ascending.
            var filteredSizes = ResolutionsLowToHigh()
                .Select(resolution => InferDisplaySizeFromHeight(displayRatio, GetHeight(resolution)))
                .Where(size => size.Width <= maxWidth && size.Height >= minHeight && size.Height <= maxHeight);

            if (!filteredSizes.Any())
            {
                // When no standard size fits, one size at the minimum height is returned, even if
                // it is larger than the host.
                return new[] { InferDisplaySizeFromHeight(displayRatio, min) };
            }

            // Uses the capped maxHeight rather than the host height, so this is the ratio of the
            // usable box. If that box is wider than the display ratio, height is the binding side;
            // otherwise width is. For example, with a 2560x1440 host, a max of 1080 and a ratio of
            // about 1.778, the box ratio is about 2.37, giving 1920x1080.
            var hostAspectRatio = (float)maxWidth / maxHeight;
            var shouldInferMaxSize = hostAspectRatio > displayRatio.ToFloat();
            var maxSize = shouldInferMaxSize
                ? InferDisplaySizeFromHeight(displayRatio, maxHeight)
                : InferDisplaySizeFromWidth(displayRatio, maxWidth);

            // Only widths are compared; a largest fitting size that differs from the top standard
            // size is appended as a final, non-standard option. In the 2560x1440 example it equals
            // the 1920x1080 entry and is not duplicated.
            var maxSizeIsTheLargest = maxSize.Width == filteredSizes.Last().Width;

            return maxSizeIsTheLargest ? filteredSizes : filteredSizes.Append(maxSize);
        }

        /// <summary>
        /// Height is the width divided by the ratio, rounded to the nearest pixel.
        /// </summary>
        private static DisplaySize InferDisplaySizeFromWidth(DisplayRatio displayRatio, int width)
        {
            if (displayRatio == DisplayRatio.Native)
            {
                displayRatio = DisplayRatio.Landscape16X9;
            }

            return new DisplaySize
            {
                Width = width,
                Height = (int)Math.Round(width / displayRatio.ToFloat())
            };
        }

        private static DisplaySize InferDisplaySizeFromShortSide(DisplayRatio displayRatio,
            int shortSide)
        {
            if (displayRatio.IsLandscape())
            {
                return InferDisplaySizeFromHeight(displayRatio, shortSide);
            }

            return InferDisplaySizeFromWidth(displayRatio, shortSide);
        }

        private static DisplaySize InferDisplaySizeFromHeight(DisplayRatio displayRatio, int height)
        {
            if (displayRatio == DisplayRatio.Native)
            {
                displayRatio = DisplayRatio.Landscape16X9;
            }

            return new DisplaySize
            {
                Width = (int)Math.Round(height * displayRatio.ToFloat()),
                Height = height
            };
        }

        /// <summary>
        /// Limit bounds of zero or less count as absent. The method keeps the landscape ratios
        /// inside the bounds and picks the one nearest the size's width/height. It falls back to
        /// 16:9 with a warning when the limit excludes every ratio.
        /// </summary>
        private static DisplayRatio FindClosestLandscapeDisplayRatio(DisplaySize size,
            App.Types.AspectRatioLimit limit)
        {
            var minLimit = limit != null && limit.Min > 0 ? limit.Min : float.NegativeInfinity;
            var maxLimit = limit != null && limit.Max > 0 ? limit.Max : float.PositiveInfinity;

            var availableOptions = Enum
                .GetValues(typeof(DisplayRatio))
                .Cast<DisplayRatio>()
                .Where(ratio => ratio.IsLandscape())
                .Select(ratio => (ratio, ratio.ToFloat()))
                .Where(ratio =>
                    minLimit <= ratio.Item2 &&
                    ratio.Item2 <= maxLimit)
                .ToList();

            if (!availableOptions.Any())
            {
                _log.Warn($"No aspect ratio supported within the given limit {limit}, default to use 16:9");
                return DisplayRatio.Landscape16X9;
            }

            var actualRatio = (float)size.Width / size.Height;
            return availableOptions.OrderBy(ratio => Math.Abs(ratio.Item2 - actualRatio)).First().Item1;
        }

        /// <summary>
        /// Portrait returns 9:16 whatever the limit; Landscape and Unknown both go to the
        /// closest-landscape search.
        /// </summary>
        private static DisplayRatio GetPreferredDisplayRatio(DisplaySize size,
            ScreenOrientation screenOrientation, App.Types.AspectRatioLimit limit = null)
        {
            if (screenOrientation == ScreenOrientation.Both)
            {
                screenOrientation = size.IsLandscape()
                    ? ScreenOrientation.Landscape
                    : ScreenOrientation.Portrait;
            }

            if (screenOrientation == ScreenOrientation.Portrait)
            {
                return DisplayRatio.Portrait9X16;
            }

            if (screenOrientation == ScreenOrientation.Unknown)
            {
                _log.Warn(
                    $"The orientation supported by the app is unknown. Inferring landscape aspect ratio");
            }

            return FindClosestLandscapeDisplayRatio(size, limit);
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
    }
}
