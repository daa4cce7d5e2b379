using System;
using System.Collections.Generic;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio;

namespace JetBrains.VsIntegration.Interop
{
  /// <summary>Marks a class that says under which interfaces the IDE's services are exposed.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class WrapVsInterfacesAttribute : Attribute
  {
  }

  public interface IExposeVsServices
  {
    void Register(VsServiceProviderResolver.VsServiceMap map);
  }

  /// <summary>Answers a request for an interface by querying the service that exposes it.</summary>
  public class VsServiceProviderResolver
  {
    private readonly RawVsServiceProvider myServiceProvider;
    private readonly VsServiceMap myMap;

    public VsServiceProviderResolver(RawVsServiceProvider serviceProvider, VsServiceMap map)
    {
      myServiceProvider = serviceProvider;
      myMap = map;
    }

    /// <summary>The object that answers for the interface, or null; also says which service answered.</summary>
    public object TryResolve(Type interfaceType, out Type serviceType)
    {
      if (!myMap.InterfaceToService.TryGetValue(interfaceType, out serviceType))
        return null;
      var service = RawVsServiceProviderEx.QueryService(myServiceProvider.Value, serviceType, VSConstants.IID_IUnknown);
      return interfaceType.IsInstanceOfType(service) ? service : null;
    }

    /// <summary>Records under which interfaces each queried service is exposed.</summary>
    public class VsServiceMap
    {
      internal readonly Dictionary<Type, Type> InterfaceToService = new Dictionary<Type, Type>();

      public ServiceEntry QueryService<TService>() => new ServiceEntry(this, typeof(TService));

      public class ServiceEntry
      {
        private readonly VsServiceMap myMap;
        private readonly Type myService;

        internal ServiceEntry(VsServiceMap map, Type service)
        {
          myMap = map;
          myService = service;
        }

        public ServiceEntry As<TInterface>()
        {
          myMap.InterfaceToService[typeof(TInterface)] = myService;
          return this;
        }
      }
    }
  }
}
