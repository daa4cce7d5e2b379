using System;
using System.Windows.Forms;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Lifetimes;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.VsShell.Shell.IVsWindowFrame;

namespace JetBrains.Application.UI.WindowManagement
{
  /// <summary>A window frame of the IDE.</summary>
  public class WindowFrame
  {
    private readonly IVsWindowFrame myFrame;

    public WindowFrame(IVsWindowFrame frame)
    {
      myFrame = frame;
    }

    /// <summary>
    /// Puts the window with the handle under the frame's root window for as long as the lifetime
    /// lasts.
    /// </summary>
    public unsafe void AttachToRootParentLive(Lifetime lifetime, void* handle, IWindowsHookManager windowsHookManager)
    {
      ErrorHandler.ThrowOnFailure(myFrame.Frame.GetProperty((int) __VSFPROPID2.VSFPROPID_ParentHwnd, out var rootHandle));
      var root = Control.FromHandle(new IntPtr(Convert.ToInt64(rootHandle)));
      var child = Control.FromChildHandle((IntPtr) handle);
      if (root == null || child == null)
        throw new InvalidOperationException("The frame's root window or the attached window is not known.");
      lifetime.Bracket(() => root.Controls.Add(child), () => root.Controls.Remove(child));
    }
  }
}
