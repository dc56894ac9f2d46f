/*
 * Creates one scoped emulator surface controller from a launch request, a metrics recorder, a
 * native monitor handle, the app session id and feature flags.
 */
using Google.Hpe.Scoping;
using Google.Hpe.Service.KiwiEmulator;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.AndroidUsers.API;
using System;

namespace Google.Hpe.Service.AppSession.EmulatorSurface;

public interface IEmulatorSurfacesCreator : IScopeHosted
{
    Scoped<IEmulatorSurfaceController> CreateEmulatorSurfaceScope(LaunchGamePcsRequest launchGameRequest, IRecorderLogger recorder, long monitorHandle, Guid appSessionId, Shared.V1.ExperimentFlagSnapshot.Types.Features flags);
}
