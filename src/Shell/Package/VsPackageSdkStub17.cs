using System;
using System.Runtime.InteropServices;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package
{
  /// <summary>
  /// The package's own side of the IDE's package contract: the IDE sites it, asks it for services
  /// and property pages, and closes it.
  /// </summary>
  [ComVisible(true)]
  public abstract class VsPackageSdkStub17 : IVsPackage, System.IServiceProvider, IDisposable
  {
    private readonly LifetimeDefinition myPackageLifetimeDefinition = new LifetimeDefinition();

    public static ILogger Logger => JetBrains.Util.Logging.Logger.Interface;

    public Lifetime PackageLifetime => myPackageLifetimeDefinition.Lifetime;

    /// <summary>The IDE's service provider, once the package is sited.</summary>
    public IProperty<IServiceProvider> Site { get; } = new Property<IServiceProvider>("Site");

    /// <summary>The same site, set after <see cref="Site"/> so that its handlers can already use it.</summary>
    public IProperty<IServiceProvider> SiteDeferred { get; } = new Property<IServiceProvider>("SiteDeferred");

    protected void SetSiteInternal(IServiceProvider site)
    {
      Site.Value = site;
      SiteDeferred.Value = site;
    }

    public static TInterface GetService<TService, TInterface>(IServiceProvider serviceProvider) where TInterface : class
    {
      return RawVsServiceProviderEx.QueryService(serviceProvider, typeof(TService), typeof(TInterface).GUID) as TInterface;
    }

    /// <summary>Asks the site for the service.</summary>
    public virtual object GetService(Type serviceType)
    {
      return RawVsServiceProviderEx.QueryService(Site.Value, serviceType, VSConstants.IID_IUnknown);
    }

    protected abstract unsafe HResults GetPropertyPage(ref Guid guid, VSPROPSHEETPAGE* pPage);

    protected virtual void Dispose(bool disposing)
    {
      SetSiteInternal(null);
      myPackageLifetimeDefinition.Terminate();
    }

    public void Dispose()
    {
      Dispose(true);
    }

    int IVsPackage.SetSite(IServiceProvider psp)
    {
      SetSiteInternal(psp);
      return VSConstants.S_OK;
    }

    int IVsPackage.QueryClose(out int pfCanClose)
    {
      pfCanClose = 1;
      return VSConstants.S_OK;
    }

    int IVsPackage.Close()
    {
      Dispose();
      return VSConstants.S_OK;
    }

    int IVsPackage.GetAutomationObject(string pszPropName, out object ppDisp)
    {
      ppDisp = null;
      return VSConstants.E_NOTIMPL;
    }

    int IVsPackage.CreateTool(ref Guid rguidPersistenceSlot) => VSConstants.E_NOTIMPL;

    int IVsPackage.ResetDefaults(uint grfFlags) => VSConstants.S_OK;

    unsafe int IVsPackage.GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
    {
      fixed (VSPROPSHEETPAGE* page = ppage)
        return (int) GetPropertyPage(ref rguidPage, page);
    }

    /// <summary>A service proffered to the IDE, with the cookie that revokes it.</summary>
    public class ProfferedService
    {
      public ProfferedService(object instance)
      {
        Instance = instance;
      }

      public object Instance { get; set; }

      public uint Cookie { get; set; }
    }
  }
}
