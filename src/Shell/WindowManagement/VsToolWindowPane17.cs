using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.UI.Components;
using JetBrains.Application.UI.Controls;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.UI.Controls.Utils;
using JetBrains.Util.Logging;
using JetBrains.VsIntegration.UI.WindowManagement;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.WindowManagement
{
  /// <summary>
  /// Hosts one control at a time inside a root user control that paints the theme's tool window
  /// background.
  /// </summary>
  internal class VsToolWindowPane17 : ToolWindowPane, IVsToolWindowPane, IVsDpiAware
  {
    private const int VsColorToolWindowBackground = (int) __VSSYSCOLOREX.VSCOLOR_TOOLWINDOW_BACKGROUND;

    private readonly IVsUIShell2 myVsUiShell2;
    private readonly ToolWindowPaneRootControl myUserControl;
    [CanBeNull] private VsToolWindowFrame myWindowFrame;

    public IProperty<EitherControl> HostedControl { get; } =
        new Property<EitherControl>("HostedControl");

    public VsToolWindowPane17(Lifetime eternalLifetime, [CanBeNull] IVsUIShell2 vsUiShell2, string controlId)
    {
      myVsUiShell2 = vsUiShell2;
      myUserControl = new ToolWindowPaneRootControl(this) { Name = controlId };

      // When the lifetime of a value ends, its control is detached before the next value is added,
      // so at most one hosted control fills the pane at any time.
      HostedControl.ForEachValue_NotNull(eternalLifetime, (lt, value) =>
      {
        var control = value.Control;
        lt.Bracket(() =>
          {
            control.Dock = DockStyle.Fill;
            myUserControl.Controls.Add(control);
          },
          () =>
          {
            // Intentionaly not using .DisposeWithChildren() extension which will call
            // this.SuspendLayout(), which is not nesessary here

            if (myUserControl.Controls.Contains(control))
            {
              myUserControl.Controls.Remove(control);
              myUserControl.ClearInternalCaches();
            }
          });
      });
    }

    public void PutIntoFrame(Lifetime lifetime, VsToolWindowFrame frame)
    {
      // The frame reference is cleared when the lifetime ends, and BackgroundColor then falls back
      // to the shell colour.
      lifetime.Bracket(() => myWindowFrame = frame, () => myWindowFrame = null);
    }

    // This is overriden so the size of the tool window could be restore correctly after the restart
    // when the user didn't open any solutions 
    public override IWin32Window Window => myUserControl; 

    protected override bool PreProcessMessage(ref Message msg)
    {
      // Fix R#-15221 - don't pass Control+Tab to the IDE
      if ((msg.Msg == User32Dll.WM_KEYDOWN) && (msg.WParam == (IntPtr) 9) &&
          ((User32Dll.GetKeyState(VirtualCodes.Control) & 0x8000) != 0x0000))
      {
        return false;
      }

      return base.PreProcessMessage(ref msg);
    }

    uint IVsDpiAware.Mode => (uint) __VSDPIMODE.VSDM_PerMonitor;

    private Color BackgroundColor
    {
      get
      {
        var backgroundColor = Control.DefaultBackColor;

        // Colour source order: the frame's tool window background, then the shell's system colour,
        // then the default control colour.
        if (myWindowFrame != null)
        {
          backgroundColor = myWindowFrame.ToolWindowBackground.Value.GDIColor;
        }
        else
        {
          uint colorValue;
          if (myVsUiShell2 != null &&
              myVsUiShell2.GetVSSysColorEx(VsColorToolWindowBackground, out colorValue) >= VSConstants.S_OK)
          {
            // The shell value is a COLORREF (0x00BBGGRR) with no usable alpha, so it is read as an
            // opaque colour; a zero alpha would paint the background transparent.
            backgroundColor = ColorTranslator.FromWin32(unchecked((int) colorValue));
          }
        }

        return backgroundColor;
      }
    }

    class ToolWindowPaneRootControl : SafeUserControl
    {
      private readonly VsToolWindowPane17 myOwner;
      Color myBackgroundColor = DefaultBackColor;

      public ToolWindowPaneRootControl(VsToolWindowPane17 owner)
        : base((IUIApplication) null)
      {
        myOwner = owner;
      }

      protected override void OnPaintBackground(PaintEventArgs args)
      {
        Logger.Catch(() =>
        {
          if (myOwner != null)
          {
            // The colour is read again on every paint so that theme changes show up; the last
            // value is kept if the owner is missing.
            myBackgroundColor = myOwner.BackgroundColor;
          }
          using (var brush = new SolidBrush(myBackgroundColor))
            args.Graphics.FillRectangle(brush, args.ClipRectangle);
        });
      }

      public override bool PreProcessMessage(ref Message msg)
      {
        // Fix R#-26433 - make it possible to close the tool window using Esc
        // Fix R#-15221 - don't pass Control+Tab to the IDE
        if (msg.Msg == User32Dll.WM_KEYDOWN)
        {
          // Escape is also kept from the IDE's preprocessing so that the pane can close itself.
          if (msg.WParam == (IntPtr) VirtKey.ESCAPE ||
              (msg.WParam == (IntPtr)(9) && (User32Dll.GetKeyState(VirtualCodes.Control) & 0x8000) != 0x0000))
            return false;
        }

        return base.PreProcessMessage(ref msg);
      }
    }
  }
}
