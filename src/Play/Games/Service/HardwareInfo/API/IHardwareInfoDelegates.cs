using System;

namespace Google.Play.Games.Service.HardwareInfo.API;

/// <summary>
/// What the hardware information code may ask of the service: reporting a failure it recovered from.
/// </summary>
public interface IHardwareInfoDelegates
{
    /// <summary>Reports <paramref name="e"/> as a crash without ending the process.</summary>
    void RecordSimulatedCrash(string comments, Exception e);
}
