using System;
using System.Collections.Generic;
using JetBrains.Application.Environment;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package
{
  public abstract partial class VsPackage17
  {
    private JetEnvironment myEnvironment;

    /// <summary>The package's command target handlers, handed to the environment.</summary>
    private readonly List<IOleCommandTarget> myCommandTargetHandlers = new List<IOleCommandTarget>();

    /// <summary>The services the package itself answers, handed to the environment to fill.</summary>
    protected readonly Dictionary<Type, object> myVsPackageServices = new Dictionary<Type, object>();

    /// <summary>A package-local service first, else the site's.</summary>
    public override object GetService(Type serviceType)
    {
      lock (myVsPackageServices)
        if (myVsPackageServices.TryGetValue(serviceType, out var service))
          return service;
      return base.GetService(serviceType);
    }
  }
}
