/*
 * Hosts the product inside Visual Studio. Once the package is sited, it loads a product assembly
 * from its own install folder and builds a host environment from it without starting that
 * environment. The environment is then used to serve the General options page, which is shown as
 * WPF content inside a native property-sheet window whose lifetime ends when the sheet releases
 * the page. It also creates tool windows on request, reading each window's caption and ids from
 * the registry key the shell keeps for that window GUID.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.UI.ToolWindowManagement;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Functions;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.WindowManagement;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Memory;
using JetBrains.VsIntegration.Shell;
using JetBrains.VsIntegration.Shell.Package;
using JetBrains.VsIntegration.UI.WindowManagement.Install;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package
{
  [ComVisible(true)]
  public abstract class VsPackage17 : VsPackageSdkStub17, IVsToolWindowFactory
  {
    protected VsPackage17()
    {
      ClrHelpers.EnableMultithreadedJit();

      // The environment is created only once the package has a non-null site, for the package
      // lifetime. Until then myEnvironment stays null, which GetPropertyPage checks.
      SiteDeferred.ForEachValue_NotNull(PackageLifetime, (lifeHaveSite, site) =>
      {
        myEnvironment = Init_CreateHostAndEnvironment(lifeHaveSite, site);
      });
    }

    [NotNull]
    private JetEnvironment Init_CreateHostAndEnvironment(Lifetime lifetime, [NotNull] IServiceProvider site)
    {
      if (site == null) throw new ArgumentNullException(nameof(site));

      // The product assembly is loaded by full path from the folder holding this package's
      // assembly, so it must be installed next to it.
      var pathInstalledPackage = GetType().Assembly.GetPath().Directory;
      var assemblyPath = pathInstalledPackage.Combine("JetBrains.ReSharperPlatformVs17.Product.VisualStudio.v17.0.Package.dll");
      var pkgSpecific = Assembly.LoadFrom(
        assemblyPath.FileAccessPath
      );

      var itemsBase = JetVisualStudioHost.OnVisualStudioServiceProviderAndAssembly(
        JetHost.New, lifetime,
        site, pkgSpecific);

      // The lambdas read myCommandTargetHandlers and myVsPackageServices when the host asks for
      // them rather than now, so values assigned after this point are still seen.
      var items = itemsBase
        .CustomAdd(new CustomComponentHostMixin(() => myCommandTargetHandlers))
        .CustomAdd(new CustomComponentHostMixin(() => myVsPackageServices))
        ;

      // CreateDontRun builds the environment without starting it, and a null result fails the
      // assertion with the given message.
      return Assertion.NotNull(JetEnvironment.CreateDontRun(lifetime, new JetHostParameters(items.Items.ToList())),
        "Could not start the Environment.");
    }


    public int CreateToolWindow(ref Guid rguidPersistenceSlot, uint dwToolWindowId)
    {
      IVsUIShell uiShell = GetService(typeof(SVsUIShell)) as IVsUIShell;
      // Both interfaces come from the same SVsUIShell service. If either is missing, the call
      // fails with E_FAIL before any registry read.
      IVsUIShell2 uiShell2 = GetService(typeof(SVsUIShell)) as IVsUIShell2;
      if (uiShell == null || uiShell2 == null)
      {
        Logger.Error("Could not create a tool window. Could not obtain IVsUIShell or IVsUIShell2 interface.");
        return VSConstants.E_FAIL;
      }

      Logger.Verbose("IVsToolWindowFactory.CreateToolWindow, {0}", rguidPersistenceSlot);

      string caption = GetDataFromToolWindowRegistry(rguidPersistenceSlot, "DefaultCaption") ?? "<Tool Window>";
      string toolWindowId = GetDataFromToolWindowRegistry(rguidPersistenceSlot, "ToolWindowProductNeutralId");
      string productName = GetDataFromToolWindowRegistry(rguidPersistenceSlot, "ProductName");


      ToolWindowId id;
      // If either registry value is missing or empty, the id falls back to the product
      // "UnknownProduct" with the slot GUID in braced form, such as
      // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
      if (String.IsNullOrEmpty(toolWindowId) || String.IsNullOrEmpty(productName))
      {
        Logger.Verbose("IVsToolWindowFactory.CreateToolWindow: can't get id for tool window, {0}", rguidPersistenceSlot);
        id = new ToolWindowId("UnknownProduct", rguidPersistenceSlot.ToString("B"));
      }
      else
      {
        id = new ToolWindowId(productName, toolWindowId);
      }


      Guid classId = Guid.Empty;
      const __VSCREATETOOLWIN flags = __VSCREATETOOLWIN.CTW_fHasBorder | __VSCREATETOOLWIN.CTW_fActivateWithProject;

      // The pane is looked up by the product-neutral id built above and handed to the shell as the
      // tool window's content.
      var toolWindowPane = VsToolWindowPaneFactoryJustVs17.GetOrCreateToolWindowPane17(id, uiShell2);

      // The frame from CreateToolWindow is discarded; the shell's HRESULT is the result.
      return uiShell.CreateToolWindow((uint) flags, 0, toolWindowPane, ref classId,
        ref rguidPersistenceSlot, ref classId, null, caption, null, out _);
    }

    [CanBeNull]
    private string GetDataFromToolWindowRegistry(Guid toolWindowGuid, string valueName)
    {
      string settingsKey;
      // The registry path is built from the shell's local registry root plus the tool window GUID,
      // and is then opened under HKEY_LOCAL_MACHINE.
      GetService<SLocalRegistry, ILocalRegistry2>(Site.Value).GetLocalRegistryRoot(out settingsKey);
      var toolWindowRegistryKey = VsToolWindowInstaller.GetToolWindowRegistryKey((BackSlashSeparatedRelativePath) settingsKey, toolWindowGuid);

      // Exceptions from opening or reading the key are caught by Logger.CatchSilent. A missing key
      // or a non-string value gives null.
      return Logger.CatchSilent(() =>
      {
        using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(toolWindowRegistryKey.FullPath))
          return registryKey?.GetValue(valueName) as string;
      });
    }

    static readonly Guid GeneralOptionPageGuid = new Guid("88FE5DE9-8C15-44DF-8B49-666CDE583012");
    internal static readonly string GeneralOptionPageName = "General";

    protected override unsafe HResults GetPropertyPage(ref Guid guid, VSPROPSHEETPAGE* pPage)
    {
      // The field is read once, so the null check and the page factory below use the same
      // instance.
      var env = myEnvironment;
      if (env == null)
      {
        // Setting dwSize to 0 marks the page as not filled in. A missing site gives E_UNEXPECTED,
        // while a sited package whose environment is not built yet gives E_NOTIMPL.
        if (Site.Value == null)
        {
          Logger.Error("The host is not ready to give out the property page.");
          pPage->dwSize = 0;
          return HResults.E_UNEXPECTED;
        }

        pPage->dwSize = 0;
        return HResults.E_NOTIMPL;
      }

      try
      {
        if (guid == GeneralOptionPageGuid)
        {
          // The page content is created under a lifetime nested in the package lifetime and passed
          // to the view factory, so the view is torn down together with the page.
          GetPropertyPage_CreateAvalonPage(PackageLifetime, pPage, lifetime => VsPackageGeneralOptionsPage.CreateView(lifetime, env));

          return HResults.S_OK;
        }

        // Only the General page GUID is served; any other GUID is logged and rejected with
        // E_INVALIDARG.
        Logger.Error("Asked for an unexpected property page GUID {0}.", guid.ToUpperCurlyString());
        pPage->dwSize = 0;
        return HResults.E_INVALIDARG;
      }
      catch (Exception localE)
      {
        Logger.Error(localE);
        pPage->dwSize = 0;
        return HResults.E_FAIL;
      }
    }

    private static unsafe void GetPropertyPage_CreateAvalonPage(
      Lifetime lifetimeParent,
      VSPROPSHEETPAGE* pPage,
      Func<Lifetime, System.Windows.Media.Visual> FCreateContent)
    {
      // The nested definition ends either when the parent lifetime ends or when the property sheet
      // releases the page through the callback below.
      Lifetime.Define(lifetimeParent, null, definition =>
      {
        var lifetime = definition.Lifetime;
        var content = FCreateContent(lifetime);

        const string title = "Jet Property Page Content";
        var parameters = new System.Windows.Interop.HwndSourceParameters(title)
        {
          UsesPerPixelOpacity = false,
          WindowClassStyle = 0x000B, /* CS_VREDRAW | CS_HREDRAW | CS_DBLCLKS */
          WindowStyle = unchecked((int) 0xC6010000), /* WS_POPUP | WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN | WS_TABSTOP */
          ExtendedWindowStyle = 0x00010000, /* WS_EX_CONTROLPARENT */
          AdjustSizingForNonClientArea = true
        };
        parameters.SetSize(256, 256);
        var source = new System.Windows.Interop.HwndSource(parameters) {RootVisual = content};
        // A zero handle leaves no native window to hand to the sheet, so creation is aborted with
        // an exception.
        if (source.Handle == IntPtr.Zero)
          throw new InvalidOperationException("The HWND Source has failed to create the window handle.");

        // The callback returns nonzero for every message. Only PSPCB_RELEASE has an effect: it
        // ends the page lifetime and with it the hosted content.
        LPFNPSPCALLBACK pageCallback = (hwnd, msg, ppsp) =>
        {
          const int PSPCB_RELEASE = 0x00000001; // Page is being released
          if (msg == PSPCB_RELEASE)
          {
            definition.Terminate();
          }

          return (uint) true.ToInt();
        };

        // Tying the delegate to the lifetime keeps it from being garbage collected while native
        // code still holds its function pointer.
        lifetime.AddRef(pageCallback);
        var pageCallbackPtr = Marshal.GetFunctionPointerForDelegate(pageCallback);

        var pageSize = (uint) Marshal.SizeOf(typeof(VSPROPSHEETPAGE));
        // The struct is zeroed first, so every field not assigned below is zero.
        MemoryUtil.ZeroMemory(pPage, pageSize);

        pPage->dwSize = pageSize;
        pPage->dwFlags = 0x00000080; /* PSP_USECALLBACK */
        pPage->hwndDlg = source.Handle;
        pPage->HINSTANCE = IntPtr.Zero;
        pPage->pfnCallback = pageCallbackPtr;
      });
    }
  }
}
