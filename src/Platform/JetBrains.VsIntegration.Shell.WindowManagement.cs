/*
 * Gives the IDE's floating windows a lazily built collection and finds a window GUID in a frame's
 * name. The subclass builds the collection, with the manager's lifetime, on the first read of
 * FloatingWindows; later reads reuse it.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.VsShell.Shell.IVsWindowFrame;

namespace JetBrains.VsIntegration.Shell.WindowManagement
{
  /// <summary>The IDE's floating windows (WPF).</summary>
  public abstract class VsFloatingWindowManager
  {
    private readonly Lifetime myLifetime;
    private ICollectionEvents<Window> myFloatingWindows;

    protected VsFloatingWindowManager(Lifetime lifetime, ILogger logger)
    {
      myLifetime = lifetime;
    }

    public abstract bool EnableIndependentFloatingTabWells { get; set; }

    public abstract bool EnableIndependentFloatingToolWindows { get; set; }

    public abstract IntPtr TryGetMainWindowHandle(object serviceProvider);

    public abstract object TryGetFrameContent(IVsWindowFrame frame);

    /// <summary>The floating windows, kept in step while the manager lives.</summary>
    public ICollectionEvents<Window> FloatingWindows => myFloatingWindows ?? (myFloatingWindows = CreateFloatingWindowsCollection(myLifetime));

    protected abstract ICollectionEvents<Window> CreateFloatingWindowsCollection(Lifetime lifetime);
  }

  public static class VsFrameMoniker
  {
    /// <summary>
    /// The pattern is unanchored and has no braces, so it finds the first GUID anywhere in the text
    /// and ignores what surrounds it.
    /// </summary>
    private static readonly Regex ourGuid = new Regex(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}");

    /// <summary>The window GUID in a view's name, or null.</summary>
    public static Guid? TryGetWindowGuid(string name)
    {
      // For "Doc 1234abcd-0000-0000-0000-00000000abcd" this returns that Guid; a null name or a
      // name with no match returns null.
      var match = name == null ? null : ourGuid.Match(name);
      return match != null && match.Success ? Guid.Parse(match.Value) : (Guid?) null;
    }
  }
}
