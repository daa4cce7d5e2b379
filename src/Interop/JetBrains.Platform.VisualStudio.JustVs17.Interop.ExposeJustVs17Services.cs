using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.SinceVs09.Interop;
using JetBrains.Platform.VisualStudio.SinceVs11.Interop;
using JetBrains.Platform.VisualStudio.SinceVs12.Interop;
using JetBrains.Platform.VisualStudio.SinceVs14.Projects;
using JetBrains.Platform.VisualStudio.SinceVs15.BuildOrchestrator.CMake;
using JetBrains.Platform.VisualStudio.SinceVs15.Interop;
using JetBrains.Platform.VisualStudio.SinceVs16.Interop;
using JetBrains.Platform.VisualStudio.SinceVs17.Interop;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.TrackFileChanges;
using JetBrains.VsIntegration.Util.ComReferenceCounting;
using JetBrains.VsIntegration.VsFactoryDef;
using JetBrains.VsIntegration.VsFactories;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
namespace JetBrains.Platform.VisualStudio.JustVs17.Interop
{
  [WrapVsInterfaces]
  public class ExposeJustVs17Services : IExposeVsServices
  {
     /// <summary>
     /// Each queried service is exposed under every listed interface, so callers can ask for any of
     /// them.
     /// </summary>
     void IExposeVsServices.Register(VsServiceProviderResolver.VsServiceMap map)
     {
        map.QueryService<SDTE>()
            .As<EnvDTE.DTE>()
            .As<EnvDTE80.DTE2>();
        map.QueryService<EnvDTE.IVsProfferCommands>()
            .As<EnvDTE.IVsProfferCommands>()
            .As<EnvDTE80.IVsProfferCommands2>()
            .As<IVsProfferCommands3>();
        map.QueryService<EnvDTE.IVsExtensibility>()
            .As<IVsExtensibility3>();
     }
  }
}
