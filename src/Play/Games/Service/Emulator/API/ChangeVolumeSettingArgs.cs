using System;
using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// Asks to save the volume setting of a game, for the audio session of the PCM card
/// <see cref="PcmCardIndex"/>.
/// </summary>
public sealed class ChangeVolumeSettingArgs : EventArgs
{
    public string PackageName { get; init; } = "";

    public GameSetting.Types.VolumeSetting VolumeSetting { get; init; } = null!;

    public int PcmCardIndex { get; init; }

    public override string ToString() =>
        $"{nameof(ChangeVolumeSettingArgs)} {{ {nameof(PackageName)} = {PackageName}, " +
        $"{nameof(VolumeSetting)} = {VolumeSetting}, {nameof(PcmCardIndex)} = {PcmCardIndex} }}";
}
