/*
 * Wraps the eager services for one program stage scope and starts them in enumeration order,
 * logging a debug line with each service's type name before its Start is called.
 */
using System.Collections.Generic;

namespace Google.Hpe.Service.Launch
{
  using Scoping;
  using Utils;
  using Google.Play.Games.Logging;

  public readonly struct EagerServices<TProgramStageScope>
  {
    private static readonly Logger _log = Logger.For<EagerServices<TProgramStageScope>>();
    private readonly IEnumerable<IEagerService<TProgramStageScope>> _eagerServices;

    public EagerServices(IEnumerable<IEagerService<TProgramStageScope>> eagerServices)
    {
      _eagerServices = eagerServices.RequireNotNull();
    }

    public void Start()
    {
      foreach (var eagerService in _eagerServices)
      {
        _log.Debug($"Starting eager service {Namer.Name(eagerService.GetType())}.");
        eagerService.Start();
      }
    }
  }
}
