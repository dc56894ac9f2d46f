using System;
using Google.Hpe.Scoping;
using Google.Play.Games.Service.Emulator.API;

namespace Google.Hpe.Service.KiwiEmulator.Audio
{

    /// <summary>Provides host-side audio controls to sync Android volume with host Windows OS volume.</summary>
    public interface IAudioControlUnit
    {
        /// <summary>Gets the valid AudioControlController for the host.</summary>
        /// <remarks>This might return an invalid controller on some platforms.</remarks>
        /// <returns>Valid AudioController if host supports audio adjustment. Invalid AudioController if the host does not support audio adjustment.</returns>
        [ObsoleteAttribute("use GetNextAvailableController for multi window configuration.")]
        Scoped<IAudioControlController> GetController();

        /// <summary>Gets the next valid AudioControlController for the host.</summary>
        /// <remarks>Gets the next available audio controller. For host that supports multiple audio sessions.</remarks>
        /// <returns>Valid AudioController. Invalid AudioController if the host does not support multiple audio sessions anymore.</returns>
        Scoped<IAudioControlController> GetNextAvailableController();

        /// <summary>
        /// Forwards guest volume setting changes from whichever controller this unit has handed
        /// out.
        /// </summary>
        event EventHandler<ChangeVolumeSettingArgs> VolumeSettingChangeRequested;
    };
}
