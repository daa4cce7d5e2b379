/*
 * Extends JetHost with one call that adds the lifetime, the IDE's service provider wrapped as
 * RawVsServiceProvider, and the package assembly to the host.
 */
using System.Reflection;
using JetBrains.Application.Environment;
using JetBrains.Lifetimes;
using JetBrains.VsIntegration.Util;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.VsIntegration.Env.Package
{
  public static class JetVisualStudioHost
  {
    /// <summary>Hands the environment the IDE's service provider and the package's assembly.</summary>
    public static JetHost OnVisualStudioServiceProviderAndAssembly(this JetHost host, Lifetime lifetime, IServiceProvider site, Assembly assembly)
    {
      return host.CustomAdd(lifetime).CustomAdd(new RawVsServiceProvider(site)).CustomAdd(assembly);
    }
  }
}
