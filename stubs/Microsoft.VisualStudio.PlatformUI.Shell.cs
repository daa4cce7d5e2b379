// Stand-in for the IDE's window system (Microsoft.VisualStudio.PlatformUI.Shell), which no registry
// serves and which runs only inside the IDE (WPF): the members the program calls, holding plain state.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.PlatformUI.Shell
{
  public class ViewManager
  {
    public static ViewManager Instance { get; } = new ViewManager();

    public bool IsInitialized { get; set; }

    public ViewManagerPreferences Preferences { get; } = new ViewManagerPreferences();

    public FloatingWindowManager FloatingWindowManager { get; } = new FloatingWindowManager();

    public View ActiveView { get; set; }
  }

  public class ViewManagerPreferences
  {
    public bool EnableIndependentFloatingDocumentGroups { get; set; }

    public bool EnableIndependentFloatingToolwindows { get; set; }
  }

  public class View
  {
    public string Name { get; set; }

    public object Content { get; set; }
  }

  public class FloatingWindowManager
  {
    public IntPtr OwnerWindow { get; set; }

    public List<object> FloatingWindows { get; } = new List<object>();

    public static event EventHandler<FloatingWindowEventArgs> FloatingWindowCreated;

    public static event EventHandler<FloatingWindowEventArgs> FloatingWindowClosed;
  }

  public class FloatingWindowEventArgs : EventArgs
  {
    public FloatingWindowEventArgs(object window)
    {
      Window = window;
    }

    public object Window { get; }
  }
}
