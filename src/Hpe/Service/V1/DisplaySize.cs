using System;

namespace Google.Hpe.Service.V1
{
    /// <summary>
    /// A display size in pixels, with the shape queries the display code asks of it.
    /// </summary>
    public sealed partial class DisplaySize
    {
        /// <summary>
        /// Whether the size is wider than it is tall; a square size is not landscape.
        /// </summary>
        public bool IsLandscape() => Width > Height;

        /// <summary>
        /// The length of the shorter side, in whole pixels.
        /// </summary>
        public int ShortEdgeLength() => (int)Math.Min(Width, Height);
    }
}
