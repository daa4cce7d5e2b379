/*
 * Bootstraps the package's environment once the shell supplies a site, creates tool window panes
 * on request, and serves the General options page. The constructor defers environment creation
 * until a site exists, and the result is stored in myEnvironment, which GetPropertyPage needs.
 * CreateToolWindow reads the caption and product-neutral id from the IDE's own registry hive,
 * falling back to the persistence GUID. The property page is a WPF HwndSource whose nested
 * lifetime ends when the property sheet releases the page through a native callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.UI.ToolWindowManagement;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations.Structures;
using JetBrains.Interop.WinApi.Functions;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.WindowManagement;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Util.Memory;
using JetBrains.VsIntegration.Env.Package;
using JetBrains.VsIntegration.Shell;
using JetBrains.VsIntegration.UI.WindowManagement.Install;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Package
{
  [ComVisible(true)]
  public abstract partial class VsPackage17 : VsPackageSdkStub17, IVsToolWindowFactory
  {
    public static readonly Guid GeneralOptionPageGuid = new Guid("88FE5DE9-8C15-44DF-8B49-666CDE583012");

    public static readonly string GeneralOptionPageName = "General";

    protected VsPackage17()
    {
      ClrHelpers.EnableMultithreadedJit();

      // Runs for each non-null site value under PackageLifetime, with a lifetime that lasts while
      // that site is set.
      SiteDeferred.ForEachValue_NotNull(PackageLifetime, (lifeHaveSite, site) =>
      {
        myEnvironment = Init_CreateHostAndEnvironment(lifeHaveSite, site);
      });
    }

    [NotNull]
    private JetEnvironment Init_CreateHostAndEnvironment(Lifetime lifetime, [NotNull] IServiceProvider site)
    {
      if (site == null)
        throw new ArgumentNullException(nameof(site));

      var assembly = GetType().Assembly;

      var hostItems = JetHost.New.OnVisualStudioServiceProviderAndAssembly(lifetime, site, assembly);

      // The lambdas read the fields when the host asks for the components, not when the host is
      // assembled.
      hostItems = hostItems
        .CustomAdd(new CustomComponentHostMixin(() => myCommandTargetHandlers))
        .CustomAdd(new CustomComponentHostMixin(() => myVsPackageServices));

      // CreateDontRun builds the environment without running it; a null result throws with this
      // message.
      return JetEnvironment.CreateDontRun(lifetime, hostItems.End()).NotNull("Could not start the Environment.");
    }


    #region IVsToolWindowFactory

    public int CreateToolWindow(ref Guid rguidPersistenceSlot, uint dwToolWindowId)
    {
      var serviceRaw = GetService(typeof(SVsUIShell));
      var uiShell = serviceRaw as IVsUIShell;
      var uiShell2 = serviceRaw as IVsUIShell2;
      if (uiShell == null || uiShell2 == null)
      {
        Logger.Error("Could not create a tool window. Could not obtain IVsUIShell or IVsUIShell2 interface.");
        return VSConstants.E_FAIL;
      }

      Logger.Verbose("IVsToolWindowFactory.CreateToolWindow, {0}", rguidPersistenceSlot);

      // A missing key or value gives null, so the caption becomes "<Tool Window>".
      var caption = GetDataFromToolWindowRegistry(rguidPersistenceSlot, VsToolWindowInstaller.AttrDefaultCaption) ?? "<Tool Window>";
      var productNeutralId = GetDataFromToolWindowRegistry(rguidPersistenceSlot, VsToolWindowInstaller.AttrToolWindowProductNeutralId);

      ToolWindowId toolWindowId;
      if (string.IsNullOrEmpty(productNeutralId))
      {
        Logger.Verbose("IVsToolWindowFactory.CreateToolWindow: can't get id for tool window, {0}", rguidPersistenceSlot);
        // The "B" format gives the braced GUID form, which then serves as the tool window id.
        toolWindowId = new ToolWindowId(rguidPersistenceSlot.ToString("B"));
      }
      else
      {
        toolWindowId = new ToolWindowId(productNeutralId);
      }

      var contextGuid = Guid.Empty;
      var flags = __VSCREATETOOLWIN.CTW_fInitNew | __VSCREATETOOLWIN.CTW_fForceCreate;
      var toolWindowPane = VsToolWindowPaneFactoryJustVs17.GetOrCreateToolWindowPane17(toolWindowId, uiShell2);

      // Create the window frame, which can be used to show, hide and position the window; the
      // shell's HRESULT is returned, so a failure reaches the IDE.
      return uiShell.CreateToolWindow((uint) flags, 0, toolWindowPane, ref contextGuid, ref rguidPersistenceSlot, ref contextGuid, null, caption, null, out _);
    }

    [CanBeNull]
    private string GetDataFromToolWindowRegistry(Guid toolWindowGuid, [NotNull] string valueName)
    {
      string regRoot;
      // Uses the IDE's local registry root, so each IDE instance reads its own tool window keys.
      GetService<SLocalRegistry, ILocalRegistry2>(Site.Value).GetLocalRegistryRoot(out regRoot);
      var toolWindowRegistryKey = VsToolWindowInstaller.GetToolWindowRegistryKey(regRoot, toolWindowGuid);

      return Logger.CatchSilent(() =>
      {
        using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(toolWindowRegistryKey.FullPath))
          return registryKey?.GetValue(valueName) as string;
      });
    }

    #endregion


    #region Property page

    protected override unsafe HResults GetPropertyPage(ref Guid guid, VSPROPSHEETPAGE* pPage)
    {
      // Null until the site callback in the constructor has created the environment.
      var env = myEnvironment;
      if (env == null)
      {
        // No site means the host cannot serve the page yet (E_UNEXPECTED); a site without an
        // environment gives E_NOTIMPL. Every failure path zeroes dwSize.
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
          // Parenting to PackageLifetime ends the page's lifetime with the package at the latest.
          GetPropertyPage_CreateAvalonPage(PackageLifetime, pPage, lifetime => VsPackageGeneralOptionsPage.CreateView(lifetime, env));

          return HResults.S_OK;
        }

        Logger.Error("Asked for an unexpected property page GUID {0}.", guid.ToUpperCurlyString());

        pPage->dwSize = 0;
        return HResults.E_INVALIDARG;
      }
      catch (Exception t)
      {
        Logger.Error(t);
        pPage->dwSize = 0;
        return HResults.E_FAIL;
      }
    }

    private static unsafe void GetPropertyPage_CreateAvalonPage([NotNull] Lifetime lifetimeParent, 
      VSPROPSHEETPAGE *pPage, [NotNull] Func<Lifetime, Visual> FCreateContent)
    {
      // The definition is captured by the callback below, which terminates this lifetime when the
      // sheet releases the page.
      Lifetime.Define(lifetimeParent, null, definition =>
      {
        var lifetime = definition.Lifetime;
        // Source
        var sourceCreationParams = new HwndSourceParameters("Jet Property Page Content")
        {
          UsesPerPixelOpacity = false,
          WindowClassStyle = 0x000B, // CS_VREDRAW | CS_HREDRAW | CS_DBLCLKS
          WindowStyle = unchecked((int) 0xC6010000), // WS_POPUP | WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN | WS_TABSTOP
          ExtendedWindowStyle = 0x00010000, // WS_EX_CONTROLPARENT
          AdjustSizingForNonClientArea = true,
        };
        sourceCreationParams.SetSize(256, 256);

        // The content gets the nested lifetime, so its view is torn down on release.
        var rootVisual = FCreateContent.Invoke(lifetime);

        var source = new HwndSource(sourceCreationParams) { RootVisual = rootVisual };
        // Without a handle the page has no window for hwndDlg.
        if (source.Handle == IntPtr.Zero)
          throw new InvalidOperationException("The HWND Source has failed to create the window handle.");

        var callbackDelegate = new LPFNPSPCALLBACK((void* hwnd, uint msg, PROPSHEETPAGE* ppsp) =>
        {
          const int PSPCB_RELEASE = 1;

          // PSPCB_RELEASE arrives when the property sheet is done with the page; other messages
          // only return TRUE.
          if (msg == PSPCB_RELEASE)
            definition.Terminate();

          return (uint) true.ToInt();
        });

        // Holding the delegate for the lifetime keeps it from being collected while native code
        // still has its function pointer.
        lifetime.AddRef(callbackDelegate);
        var callback = Marshal.GetFunctionPointerForDelegate(callbackDelegate);
        var size = (uint) Marshal.SizeOf(typeof(VSPROPSHEETPAGE));
        const uint PSP_USECALLBACK = 0x00000080;
        // Zeroing first leaves every field not set below at zero, including HINSTANCE and resource
        // pointers.
        MemoryUtil.ZeroMemory(pPage, size);
        pPage->dwSize = size;
        // PSP_USECALLBACK makes the sheet call pfnCallback, which delivers the release message.
        pPage->dwFlags = PSP_USECALLBACK;
        pPage->hwndDlg = source.Handle;
        pPage->HINSTANCE = IntPtr.Zero;
        pPage->pfnCallback = callback;
      });
    }

    #endregion
  }
}
