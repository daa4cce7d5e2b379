using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using JetBrains.Application.Environment;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.VsIntegration.Interop.Shim.VsShell.Shell;
using JetBrains.VsIntegration.Shell.WindowManagement;
using Microsoft.VisualStudio.PlatformUI.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider=Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.VsShell.Shell.IVsWindowFrame;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.WindowManagement
{
  /// <summary>
  /// Registered as an environment component; the base class receives the same lifetime and logger,
  /// and the logger is kept here for the fallback paths.
  /// </summary>
  [EnvironmentComponent]
  public class VsFloatingWindowManagerJustVs17 : VsFloatingWindowManager
  {
    private readonly ILogger myLogger;

    public VsFloatingWindowManagerJustVs17(Lifetime lifetime, ILogger logger)
        : base(lifetime, logger)
    {
      myLogger = logger;
    }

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

    /// <summary>
    /// Returns IntPtr.Zero when neither the view manager nor DTE can supply a handle, including
    /// when serviceProvider is null or of another type.
    /// </summary>
    public override IntPtr TryGetMainWindowHandle(object serviceProvider)
    {
      // In VS2015 "ViewManager.Initialize()" is called only after first WPF view was created in
      // WpfWindowLessHost.OnInitialized.
      // But if IDE has been opened without any active view VS package of ReSharper will
      // get loaded before "ViewManager.Initialize()" has been called.
      // As a result, the value of "ViewManager.Instance.FloatingWindowManager.OwnerWindow"
      // will be IntPtr.Zero. In this case just get main window handle from DTE.
      var instance = ViewManager.Instance;
      // Reading FloatingWindowManager before the view manager is initialized is avoided, so an
      // uninitialized instance counts the same as a zero owner window.
      var ownerWindow = instance.IsInitialized ? instance.FloatingWindowManager.OwnerWindow : IntPtr.Zero;
      if (ownerWindow != IntPtr.Zero)
      {
        return ownerWindow;
      }

      myLogger.Verbose("Could not get OwnerWindow from VS ViewManager, getting main window handle from DTE.");
      if (!(serviceProvider is IServiceProvider vsServiceProvider))
      {
        myLogger.Warn(string.Format("Could not cast {0} to {1}", GeneralUtil.QuoteIfNeeded(serviceProvider?.GetType()), nameof(IServiceProvider)));
        return IntPtr.Zero;
      }

      // Any exception from DTE access is caught and logged here, so callers get a result rather
      // than an exception.
      return myLogger.Catch(() =>
      {
        var dte = Logger.Catch(() => VsPackageSdkStub17.GetService<Microsoft.VisualStudio.Shell.Interop.SDTE, EnvDTE.DTE>(vsServiceProvider));
        if (dte == null)
        {
            myLogger.Warn("Could not get DTE object.");
            return IntPtr.Zero;
        }

        var hwndMainWindow = dte.MainWindow.HWnd;
        myLogger.Verbose("DTE main window handle: {0:X}.", (ulong) hwndMainWindow);
        return hwndMainWindow;
      });
    }

    /// <summary>
    /// Content is returned only when the active view's moniker GUID equals the frame's window
    /// object kind; a null frame, kind, view or GUID yields null.
    /// </summary>
    public override object TryGetFrameContent(IVsWindowFrame frame)
    {
      if (frame.IsNull)
        return null;

      var objectKind = frame.TryGetWindowObjectKind();

      if (objectKind == null)
        return null;

      var activeView = ViewManager.Instance.ActiveView;

      if (activeView == null)
        return null;

      var guid = VsFrameMoniker.TryGetWindowGuid(activeView.Name);

      if (guid == null)
        return null;

      if (guid != objectKind)
        return null;

      return activeView.Content;
    }

    /// <summary>
    /// The list starts from the floating windows that already exist and is then kept in step by the
    /// created and closed events for the given lifetime.
    /// </summary>
    protected override ICollectionEvents<Window> CreateFloatingWindowsCollection(Lifetime lifetime)
    {
      var viewManager = ViewManager.Instance;

      // Due some unknown reasons WPF floating windows may remain, e.g. after VS environment upgrade or if VS has been
      // crashed. Such windows can crash VS when they are recreated. So filter them out at the start by checking window
      // handle (JetBrains support ticket 287839).
      var floatingWindows = viewManager.FloatingWindowManager.FloatingWindows.SafeOfType<Window>().Where(window => new WindowInteropHelper(window).Handle != IntPtr.Zero).ToList();

      // Item errors are suppressed so that one failing subscriber does not stop the rest of the
      // collection's notifications.
      var collection = new ListEvents<Window>(lifetime, "FloatingWindowsCollectionJustVs15", floatingWindows, true)
      {
        SuppressItemErrors = true
      };

      // The cast assumes every floating window the view manager reports is a WPF Window; a failed
      // add or remove is logged instead of being thrown into the view manager's event.
      EventHandler<FloatingWindowEventArgs> floatingWindowCreatedHandler = (_, args) => Logger.Catch(() => collection.Add((Window) args.Window));
      // The bracket unsubscribes when the lifetime ends, so the collection is never updated after
      // it has been terminated.
      lifetime.Bracket(
        () => FloatingWindowManager.FloatingWindowCreated += floatingWindowCreatedHandler,
        () => FloatingWindowManager.FloatingWindowCreated -= floatingWindowCreatedHandler);

      EventHandler<FloatingWindowEventArgs> floatingWindowClosedHandler = (_, args) => Logger.Catch(() => collection.Remove((Window) args.Window));
      lifetime.Bracket(
        () => FloatingWindowManager.FloatingWindowClosed += floatingWindowClosedHandler,
        () => FloatingWindowManager.FloatingWindowClosed -= floatingWindowClosedHandler);

      return collection;
    }
  }
}
