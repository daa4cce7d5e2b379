/*
 * Registers the JustVs17 service exposures into a map and checks the resolver. DTE2 resolves
 * through the SDTE service, whose type comes back through the out parameter, while IVsUIShell is
 * not answered and resolves to null.
 */
using IdeStandIn;
using JetBrains.Platform.VisualStudio.JustVs17.Interop;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace JetBrains.Platform.VisualStudio.JustVs17.Tests
{
  public class ServicesTests
  {
    [Fact]
    public void InterfacesAreAnsweredByTheServiceThatExposesThem()
    {
      var map = new VsServiceProviderResolver.VsServiceMap();
      ((IExposeVsServices) new ExposeJustVs17Services()).Register(map);
      var resolver = new VsServiceProviderResolver(new RawVsServiceProvider(new StandInIde().RegisterStandardServices()), map);

      Assert.True(resolver.TryResolve(typeof(EnvDTE80.DTE2), out var service) is EnvDTE80.DTE2);
      Assert.Equal(typeof(SDTE), service);
      Assert.Null(resolver.TryResolve(typeof(IVsUIShell), out _));
    }
  }
}
