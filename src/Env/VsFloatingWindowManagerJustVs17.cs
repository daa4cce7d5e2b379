/*
 * Connects the host's floating-window handling to the Visual Studio shell's ViewManager. The two
 * floating preferences read and write ViewManager preferences directly. The main window handle
 * comes from ViewManager's owner window, or else from the DTE automation object obtained through
 * the service provider. Frame content is returned only when the active view's name resolves to the
 * same window GUID as the frame. Floating windows are gathered on the dispatcher into an
 * event-raising list, which is seeded from the windows already open and then kept current by the
 * shell's created and closed events for the given lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using EnvDTE;
using JetBrains.Application;
using JetBrains.Application.Environment;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Diagnostics;
using JetBrains.Diagnostics.StringInterpolation;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.SinceVs10.Interop;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Env.WindowManagement;
using JetBrains.VsIntegration.Interop.Shim.VsShell.Shell;
using Microsoft.VisualStudio.PlatformUI.Shell;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using SDTE = Microsoft.VisualStudio.Shell.Interop.SDTE;

namespace JetBrains.Platform.VisualStudio.JustVs17.Env
{
  [EnvironmentComponent]
  public class VsFloatingWindowManagerJustVs17 : VsFloatingWindowManager
  {
    [NotNull] private IThreading         myThreading;
    [NotNull] private JetBrains.Util.ILogger myLogger;


    public override bool EnableIndependentFloatingTabWells
    {
      get => ViewManager.Instance.Preferences.EnableIndependentFloatingDocumentGroups;
      set => ViewManager.Instance.Preferences.EnableIndependentFloatingDocumentGroups = value;
    }


    public override bool EnableIndependentFloatingToolWindows
    {
      get => ViewManager.Instance.Preferences.EnableIndependentFloatingToolwindows;
      set => ViewManager.Instance.Preferences.EnableIndependentFloatingToolwindows = value;
    }


    public override IntPtr TryGetMainWindowHandle([NotNull] object serviceProvider)
    {
      // The IsInitialized check avoids reading FloatingWindowManager before ViewManager is set up;
      // a zero result here sends control to the DTE fallback below.
      var vsOwnerWindow = ViewManager.Instance.IsInitialized ? ViewManager.Instance.FloatingWindowManager.OwnerWindow : IntPtr.Zero;
      if (vsOwnerWindow != IntPtr.Zero)
        return vsOwnerWindow;

      myLogger.Verbose("Could not get OwnerWindow from VS ViewManager, getting main window handle from DTE.");

      // A null argument or one that is not the OLE IServiceProvider cannot supply DTE, so a zero
      // handle is returned after the warning.
      if (!(serviceProvider is IServiceProvider vsServiceProvider))
      {
        myLogger.Warn($"Could not cast {GeneralUtil.QuoteIfNeeded(serviceProvider?.GetType())} to {GeneralUtil.QuoteIfNeeded(nameof(IServiceProvider))}");
        return IntPtr.Zero;
      }

      // Exceptions thrown while fetching DTE or reading its main window are logged here rather
      // than passed to the caller.
      return myLogger.Catch(() =>
      {
        var dte = Logger.Catch(() => VsPackageSdkStub17.GetService<SDTE, DTE>(vsServiceProvider));
        if (dte == null)
        {
          myLogger.Warn("Could not get DTE object.");
          return IntPtr.Zero;
        }

        var dteWindowHandle = dte.MainWindow.HWnd;

        // Casting to long and then ulong makes the handle print as unsigned hex even when the
        // pointer value is negative.
        myLogger.Verbose("DTE main window handle: {0:X}.", (ulong)(long)dteWindowHandle);
        return dteWindowHandle;
      }, ExceptionOrigin.Uncategorized);
    }


    public override object TryGetFrameContent(IVsWindowFrame frame)
    {
      if (frame.IsNull)
        return null;

      var windowObjectGuid = frame.TryGetWindowObjectKind();
      if (windowObjectGuid == null)
        return null;

      var view = ViewManager.Instance.ActiveView;
      if (view == null)
        return null;

      var frameWindowGuid = VsFrameMoniker.TryGetWindowGuid(view.Name);
      if (frameWindowGuid == null)
        return null;

      // Content is returned only for the active view; a frame whose GUID differs from the active
      // view's GUID yields null even though its window exists.
      if (frameWindowGuid.Value != windowObjectGuid.Value)
        return null;

      return view.Content;
    }


    // returns an emptyCollection in case there were no floating windows at startup
    // tracks the FloatingWindows even after startup
    protected override ICollectionEvents<System.Windows.Window> CreateFloatingWindowsCollection(Lifetime lifetime)
    {
      var collection = new ListEvents<System.Windows.Window>("FloatingWindowsCollectionJustVs15") { SuppressItemErrors = true };

      // ViewManager and WPF windows belong to the UI dispatcher, so the list is filled there, and
      // callers may get the collection before this runs.
      myThreading.Dispatcher.BeginOrInvoke(lifetime, "StartMonitoringFloatingWindows", () =>
      {
        // initializes the track for windows opened on startup from setsave
        var startupWindows = ViewManager.Instance.FloatingWindowManager.FloatingWindows.SafeOfType<System.Windows.Window>().Where(window => new WindowInteropHelper(window).Handle != IntPtr.Zero).ToList();
        // Windows whose HWND is still zero are skipped, so the list holds only windows that have a
        // native handle.
        collection.AddRange(startupWindows);

        lifetime.OnTermination(() => collection.Clear());

        // Logger.Catch keeps a failed cast or a list handler error from escaping into the shell's
        // event dispatch.
        EventHandler<FloatingWindowEventArgs> OnCreated = (_, args) => Logger.Catch(() => collection.Add((System.Windows.Window)args.Window));
        EventHandler<FloatingWindowEventArgs> OnClosed = (_, args) => Logger.Catch(() => collection.Remove((System.Windows.Window)args.Window));

        // The events are static, so Bracket subscribes now and unsubscribes when the lifetime
        // ends; this stops the handlers from outliving the collection.
        lifetime.Bracket(() => Microsoft.VisualStudio.PlatformUI.Shell.FloatingWindowManager.FloatingWindowCreated += OnCreated, () => Microsoft.VisualStudio.PlatformUI.Shell.FloatingWindowManager.FloatingWindowCreated -= OnCreated);
        lifetime.Bracket(() => Microsoft.VisualStudio.PlatformUI.Shell.FloatingWindowManager.FloatingWindowClosed += OnClosed, () => Microsoft.VisualStudio.PlatformUI.Shell.FloatingWindowManager.FloatingWindowClosed -= OnClosed);
      });

      return collection;
    }
  }
}
