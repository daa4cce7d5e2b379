// The host's part, as the IDE would play it: creates the package, sites it with the stand-in IDE,
// then plays the callers of one job, chosen by the first argument, and prints what came back.
using System;
using System.Diagnostics;
using System.Linq;
using IdeStandIn;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.Shortcuts.ShortcutManager;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.IDE.Debugger;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Debugger;
using JetBrains.Platform.VisualStudio.JustVs17.IDE.PersistableView;
using JetBrains.Platform.VisualStudio.JustVs17.Interop;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Install;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Util.Logging;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Shell.Features.Debugger;
using JetBrains.VsIntegration.Shell.Install.VsPackageAssembly.VsPackageClassEmitters;
using JetBrains.VsIntegration.UI.WindowManagement.Install;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.Util;
using JetBrains.VsIntegration.Util.EditorFactory;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Exit code 1 comes only from a usage error or a failed launch; every other job that completes
/// returns 0, even when an evaluation fails or no service answers.
/// </summary>
public static class HostExample
{
  /// <summary>
  /// Each alternative matches one guarded case in Main; a wrong argument count or a GUID or version
  /// that does not parse falls to the default and prints this.
  /// </summary>
  private const string Usage = "usage: HostExample toolwindow <slot-guid> [caption] [product-neutral-id] | view <moniker> [text-editor] | debug <exe> [args...] | evaluate <expression> [name=value:type[:throws|:timeout] ...] | install <ide-major-version> | services <interface-full-name>";

  /// <summary>
  /// A WinForms control that implements IAutomation is its own view, so a plain TextBox can serve
  /// as the view's content in View.
  /// </summary>
  private class TextContent : TextBox, IAutomation
  {
  }

  /// <summary>The program calls nothing on the hook manager; the view only needs one handed in.</summary>
  private class NoWindowsHooks : IWindowsHookManager
  {
  }

  public static int Main(string[] args)
  {
    var ide = new StandInIde().RegisterStandardServices();
    // The package is sited before any job runs and unsited in the finally block, so even a job
    // that throws leaves it unsited.
    var package = new VsAsyncPackage17();
    ((IVsPackage) package).SetSite(ide);
    try
    {
      // With no arguments FirstOrDefault yields null, which matches no case and prints the usage.
      switch (args.FirstOrDefault())
      {
        // The when clause both checks and parses the GUID, and a missing caption or id arrives as
        // null; 'toolwindow <guid>' passes two nulls and writes no registry values.
        case "toolwindow" when args.Length >= 2 && Guid.TryParse(args[1], out var slot):
          return ToolWindow(ide, package, slot, args.ElementAtOrDefault(2), args.ElementAtOrDefault(3));
        // && binds tighter than ||, so this accepts a moniker alone or a moniker followed by the
        // literal text-editor; 'view a.txt other' falls to the usage.
        case "view" when args.Length == 2 || args.Length == 3 && args[2] == "text-editor":
          return View(ide, args[1], args.Length == 3 ? ShortcutScope.TextEditor : ShortcutScope.Application);
        case "debug" when args.Length >= 2:
          // Arguments after the exe are joined again with single spaces, so 'debug app.exe -x 1'
          // passes '-x 1'.
          return Debug(ide, args[1], string.Join(" ", args.Skip(2)));
        case "evaluate" when args.Length >= 2:
          return Evaluate(args[1], args.Skip(2).ToArray());
        // A major of 17 becomes Version 17.0 in the PackageInfo; only the chosen base class is
        // printed.
        case "install" when args.Length == 2 && int.TryParse(args[1], out var major):
          var helper = new VsPackageInstallHelperJustVs17(new PackageInfo(new Version(major, 0)), Logger.Interface);
          Console.WriteLine("package base class: " + helper.PackageBaseClass.FullName);
          return 0;
        case "services" when args.Length == 2:
          return Services(ide, args[1]);
        default:
          Console.Error.WriteLine(Usage);
          return 1;
      }
    }
    finally
    {
      ((IVsPackage) package).SetSite(null);
    }
  }

  private static int ToolWindow(StandInIde ide, VsAsyncPackage17 package, Guid slot, string caption, string productNeutralId)
  {
    // The key path comes from the IDE's registry root and the slot GUID; the values are written
    // under HKLM before CreateToolWindow runs, and the whole tree is deleted in finally whether
    // creation succeeded or not.
    var keyPath = VsToolWindowInstaller.GetToolWindowRegistryKey(ide.RegistryRoot, slot).FullPath;
    using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
    {
      if (caption != null)
        key.SetValue(VsToolWindowInstaller.AttrDefaultCaption, caption);
      if (productNeutralId != null)
        key.SetValue(VsToolWindowInstaller.AttrToolWindowProductNeutralId, productNeutralId);
    }
    try
    {
      // The HRESULT prints as eight hex digits, S_OK as 0x00000000; a failing code is printed, not
      // thrown.
      var hr = ((IVsToolWindowFactory) package).CreateToolWindow(ref slot, 0);
      Console.WriteLine("CreateToolWindow: 0x{0:X8}", hr);
      // The new frame is taken to be the last one the IDE recorded; Last throws when there are no
      // frames.
      var frame = ide.Frames.Last();
      Console.WriteLine("frame caption: " + frame.Caption);
      // The cast requires the frame's DocView to be a WindowPane; if its Window is not a Control,
      // the id prints empty.
      Console.WriteLine("tool window id: " + (((WindowPane) frame.DocView).Window as Control)?.Name);
      return 0;
    }
    finally
    {
      // With false, deleting a key that is already gone does not throw.
      Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
    }
  }

  private static int View(StandInIde ide, string moniker, ShortcutScope scope)
  {
    var manager = new VsPersistableViewManagerJustVs17(Lifetime.Eternal, new RawVsServiceProvider(ide), new VsWindowFrameManager(),
      new NoWindowsHooks(), null, new VsPersistableViewEditorFactory(), null);
    var document = new PersistableDocument(moniker);
    var saved = false;
    // This definition owns the view's lifetime; the last line of output shows whether Close ended
    // it.
    var viewLifetime = new LifetimeDefinition();
    // The handler acts as the document's owner: it records the request and clears the dirty flag,
    // which the second dirty check then reads.
    document.SaveRequested.Advise(viewLifetime.Lifetime, () =>
    {
      saved = true;
      document.IsDirty.Value = false;
    });
    var view = manager.CreatePersistableView(viewLifetime, document, new TextContent {Text = "Hello"}, scope);
    view.Open();
    var frame = ide.Frames.Last();
    frame.GetGuidProperty((int) __VSFPROPID.VSFPROPID_CmdUIGuid, out var commandUi);
    Console.WriteLine("command UI: " + commandUi);

    // The document turns dirty just before the first IsDocDataDirty check, which reports through
    // an int where nonzero means dirty.
    document.IsDirty.Value = true;
    ((IVsPersistDocData) view).IsDocDataDirty(out var dirty);
    Console.WriteLine("dirty before save: " + (dirty != 0));
    var commands = (IOleCommandTarget) ((System.IServiceProvider) view).GetService(typeof(IOleCommandTarget));
    var group = VSConstants.GUID_VSStandardCommandSet97;
    Console.WriteLine("Save: 0x{0:X8}", commands.Exec(ref group, (uint) VSConstants.VSStd97CmdID.SaveProjectItem, 0, IntPtr.Zero, IntPtr.Zero));
    ((IVsPersistDocData) view).IsDocDataDirty(out dirty);
    Console.WriteLine("save requested: {0}; dirty after save: {1}", saved, dirty != 0);

    // QueryStatus fills the cmdf field of each OLECMD in place; the count of 2 must match the
    // array length.
    var status = new[] {new OLECMD {cmdID = (uint) VSConstants.VSStd97CmdID.SaveProjectItem}, new OLECMD {cmdID = (uint) VSConstants.VSStd97CmdID.SaveProjectItemAs}};
    commands.QueryStatus(ref group, 2, status, IntPtr.Zero);
    Console.WriteLine("Save flags: {0}; Save As flags: {1}", (OLECMDF) status[0].cmdf, (OLECMDF) status[1].cmdf);
    Console.WriteLine("caption: " + view.ViewCaption);

    view.Close();
    // Shows whether closing the view also closed its frame and ended the lifetime handed to
    // CreatePersistableView.
    Console.WriteLine("frame closed: {0}; view lifetime ended: {1}", frame.IsClosed, !viewLifetime.Lifetime.IsAlive);
    return 0;
  }

  private static int Debug(StandInIde ide, string exe, string arguments)
  {
    // The debugger is registered under all three debugger interfaces, and its Processes list is
    // read back after each launch below.
    var debugger = StandInDebugger.Register(ide, typeof(IVsDebugger), typeof(IVsDebugger2), typeof(IVsDebugger3));
    // MainThreadThreading is created on this thread, which makes it the main thread, so the
    // dispatcher inside DebugProcess runs its work directly.
    var host = new DebuggerHostServerJustVs17(Lifetime.Eternal, new RawVsServiceProvider(ide), null, new MainThreadThreading(), Logger.Interface);
    Console.WriteLine("debugger available: " + host.IsDebuggerAvailable());
    uint processId;
    try
    {
      // Only InvalidOperationException is caught and reported with exit code 1; any other
      // exception leaves Main through its finally block.
      processId = host.LaunchDebugTarget(new VsDebugTarget
      {
        Operation = (uint) DEBUG_LAUNCH_OPERATION.DLO_CreateProcess, bstrExe = exe, bstrArg = arguments, bstrCurDir = Environment.CurrentDirectory,
        guidLaunchDebugEngine = VsConstants.CLSID_ComPlusOnlyDebugEngine,
      });
    }
    catch (InvalidOperationException exception)
    {
      Console.WriteLine("LaunchDebugTarget failed: " + exception.Message);
      return 1;
    }
    // The id that LaunchDebugTarget returned and the id of the last recorded process are printed
    // side by side once the process has exited.
    var process = debugger.Processes.Last();
    process.WaitForExit();
    Console.WriteLine("LaunchDebugTarget: process {0} (started {1}) exited with {2}", processId, process.Id, process.ExitCode);

    // DebugProcess returns nothing, so the process it started is again taken as the last one
    // recorded.
    host.DebugProcess(new ProcessStartInfo(exe, arguments) {WorkingDirectory = Environment.CurrentDirectory}, DebugFlags.None);
    process = debugger.Processes.Last();
    process.WaitForExit();
    Console.WriteLine("DebugProcess: process {0} exited with {1}", process.Id, process.ExitCode);
    return 0;
  }

  private static int Evaluate(string expression, string[] values)
  {
    // Each spec has the form name=value:type plus optional flags: 'x=5:int:throws' gives name x,
    // value 5, type int and throws true, while a bare 'y' gives a null value and type.
    var frameValues = values.Select(spec =>
    {
      // At most two pieces keep any later '=' in the value, so 's=a=b:text' gives value 'a=b'; the
      // flags match any colon piece, so 'x=throws' has value throws and the throws flag set.
      var nameAndRest = spec.Split(new[] {'='}, 2);
      var parts = nameAndRest.ElementAtOrDefault(1)?.Split(':') ?? new string[0];
      return new DkmFrameValue(nameAndRest[0], parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1), parts.Contains("throws"), parts.Contains("timeout"));
    });
    var frame = new DkmStackFrame(Guid.Empty, frameValues.ToArray());
    var evaluation = new DebugEvaluatorJustVs17(Logger.Interface).EvaluateExpression(Lifetime.Eternal, frame.AD7Object, expression);
    try
    {
      // Reading Result waits for the evaluation; the catch expects a failure wrapped in an
      // AggregateException and prints the inner exception's type and message.
      var result = evaluation.Result;
      Console.WriteLine("value: {0}; type: {1}; exception: {2}", result.Value, result.Type, result.IsException);
    }
    catch (AggregateException exception)
    {
      Console.WriteLine("failed ({0}): {1}", exception.InnerException.GetType().Name, exception.InnerException.Message);
    }
    return 0;
  }

  private static int Services(StandInIde ide, string interfaceName)
  {
    var map = new VsServiceProviderResolver.VsServiceMap();
    ((IExposeVsServices) new ExposeJustVs17Services()).Register(map);
    // Only assemblies already loaded are searched, and the first one that defines the full name
    // wins; GetType gives null in assemblies that lack it.
    var interfaceType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(interfaceName)).FirstOrDefault(type => type != null);
    Type serviceType = null;
    // An unknown type skips the resolver and leaves service null; a resolved service also reports,
    // through serviceType, which service type answered.
    var service = interfaceType == null ? null : new VsServiceProviderResolver(new RawVsServiceProvider(ide), map).TryResolve(interfaceType, out serviceType);
    if (service == null)
    {
      Console.WriteLine("no service answers " + interfaceName);
      // An interface that nothing answers is reported, but the exit code is still 0.
      return 0;
    }
    Console.WriteLine("{0} is answered by {1}: {2}", interfaceName, serviceType.FullName, service.GetType().FullName);
    return 0;
  }
}
