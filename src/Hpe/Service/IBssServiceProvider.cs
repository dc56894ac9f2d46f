/*
 * Service lookup contract that is asynchronously disposable, can tell whether a type is a
 * registered service, and lists the direct dependencies of a service type.
 */
using Google.Hpe.Scoping;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace Google.Hpe.Service {
  public interface IBssServiceProvider : IAsyncDisposable, IServiceProviderIsService {

    public T GetService<T>();

    public IEnumerable<Type> GetDirectDependencies<T>();

    public IEnumerable<Type> GetDirectDependencies(Type serviceType);
  }
}
