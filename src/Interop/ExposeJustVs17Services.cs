/*
 * Registers Visual Studio automation services with the service map. Each QueryService names the
 * service to fetch, and each following As call adds an interface the fetched object is exposed as:
 * SDTE as both DTE and DTE2, and the extensibility service as IVsExtensibility3.
 */
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.VsIntegration.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
namespace JetBrains.Platform.VisualStudio.JustVs17.Interop
{
  [WrapVsInterfaces]
  public class ExposeJustVs17Services : IExposeVsServices
  {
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
