/*
 * Holds a volume level and mute flag; Equals compares mute exactly and levels within a small
 * tolerance, and Clone returns an independent copy.
 */
namespace Google.Hpe.Service.KiwiEmulator.Audio.Utils
{
    public class Volume
    {
        public float Level { get; set; }
        public bool IsMuted { get; set; }

        public bool Equals(Volume other)
        {
            // Throws ArgumentException, via LevelsAreEqual, if either level lies outside 0 to 1.
            return IsMuted == other.IsMuted && VolumeUtils.LevelsAreEqual(Level, other.Level);
        }

        public Volume Clone()
        {
            return new()
            {
                Level = Level,
                IsMuted = IsMuted
            };
        }
    }
}
