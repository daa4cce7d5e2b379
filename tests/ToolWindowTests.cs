using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IdeStandIn;
using JetBrains.Application.UI.ToolWindowManagement;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.WindowManagement;
using JetBrains.UI.CrossFramework;
using JetBrains.Util.NetFX.Media.Colors;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.UI.WindowManagement.Install;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Xunit;

namespace JetBrains.Platform.VisualStudio.JustVs17.Tests
{
  public class ToolWindowTests
  {
    private readonly StandInIde myIde = new StandInIde().RegisterStandardServices();

    private class Content : Label, IAutomation
    {
    }

    private int CreateToolWindow(VsAsyncPackage17 package, Guid slot, string caption, string productNeutralId)
    {
      var keyPath = VsToolWindowInstaller.GetToolWindowRegistryKey(myIde.RegistryRoot, slot).FullPath;
      using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
      {
        // Null arguments are not written, so a call can leave the caption or the id unset and
        // exercise the fallbacks.
        if (caption != null) key.SetValue(VsToolWindowInstaller.AttrDefaultCaption, caption);
        if (productNeutralId != null) key.SetValue(VsToolWindowInstaller.AttrToolWindowProductNeutralId, productNeutralId);
      }
      try
      {
        return ((IVsToolWindowFactory) package).CreateToolWindow(ref slot, 0);
      }
      finally
      {
        // The false argument keeps a missing key from throwing.
        Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
      }
    }

    /// <summary>
    /// The pane id is read back as the Name of the pane's root control; this is null when the
    /// window is not a WinForms control.
    /// </summary>
    private static string PaneId(StandInWindowFrame frame) => ((WindowPane) frame.DocView).Window is Control control ? control.Name : null;

    [Fact]
    public void ToolWindowNeedsTheSiteAndTakesCaptionAndIdFromTheRegistry()
    {
      var package = new VsAsyncPackage17();
      // Before SetSite the package has no site, so creation fails with E_FAIL and no frame is
      // made.
      Assert.Equal(VSConstants.E_FAIL, CreateToolWindow(package, Guid.NewGuid(), "Early", null));
      Assert.Empty(myIde.Frames);

      ((IVsPackage) package).SetSite(myIde);
      var id = Guid.NewGuid().ToString();
      Assert.Equal(VSConstants.S_OK, CreateToolWindow(package, Guid.NewGuid(), "Unit Tests", id));
      Assert.Equal("Unit Tests", myIde.Frames.Last().Caption);
      Assert.Equal(id, PaneId(myIde.Frames.Last()));

      // Without values the caption is a placeholder and the slot GUID is the id.
      var slot = Guid.NewGuid();
      Assert.Equal(VSConstants.S_OK, CreateToolWindow(package, slot, null, null));
      Assert.Equal("<Tool Window>", myIde.Frames.Last().Caption);
      // The fallback id is the slot GUID in the braced "B" format.
      Assert.Equal(slot.ToString("B"), PaneId(myIde.Frames.Last()));
    }

    [Fact]
    public void OnePanePerIdAcrossFactories()
    {
      var id = new ToolWindowId(Guid.NewGuid().ToString());
      var provider = new RawVsServiceProvider(myIde);
      var pane = new VsToolWindowPaneFactoryJustVs17(provider).GetOrCreateToolWindowPane(id);

      // A second factory on the same provider returns the same pane for the same id, so the cache
      // is not tied to one factory instance.
      Assert.Same(pane, new VsToolWindowPaneFactoryJustVs17(provider).GetOrCreateToolWindowPane(id));
      Assert.NotSame(pane, new VsToolWindowPaneFactoryJustVs17(provider).GetOrCreateToolWindowPane(new ToolWindowId(Guid.NewGuid().ToString())));
    }

    [Fact]
    public void PaneHostsOneControlAndPaintsFrameThenShellThenDefaultColour()
    {
      var pane = new VsToolWindowPaneFactoryJustVs17(new RawVsServiceProvider(myIde)).GetOrCreateToolWindowPane(new ToolWindowId(Guid.NewGuid().ToString()));
      var root = (Control) ((ToolWindowPane) pane).Window;
      var first = new Content();
      var second = new Content();
      // Setting a new hosted control replaces the previous one, leaving exactly one child docked
      // to fill the root.
      pane.HostedControl.Value = EitherControl.FromAutomation(first);
      pane.HostedControl.Value = EitherControl.FromAutomation(second);
      Assert.Equal(new Control[] {second}, root.Controls.Cast<Control>());
      Assert.Equal(DockStyle.Fill, second.Dock);

      // With no hosted control the centre pixel shows the root's own background.
      pane.HostedControl.Value = null;
      root.Size = new Size(20, 20);
      Color Painted()
      {
        using (var bitmap = new Bitmap(20, 20))
        {
          root.DrawToBitmap(bitmap, new Rectangle(0, 0, 20, 20));
          return bitmap.GetPixel(10, 10);
        }
      }

      var frameLifetime = new LifetimeDefinition();
      var frame = new VsToolWindowFrame();
      // The frame colour 0xFF102030 is opaque ARGB and wins over the shell colour set below.
      frame.ToolWindowBackground.Value = new JetRgbaColor(0xFF102030);
      pane.PutIntoFrame(frameLifetime.Lifetime, frame);
      myIde.SysColor = 0x00332211;
      Assert.Equal(Color.FromArgb(unchecked((int) 0xFF102030)), Painted());

      // Once the frame lifetime ends the shell colour is used: 0x00332211 gives red 0x11, green
      // 0x22 and blue 0x33.
      frameLifetime.Terminate();
      // The shell's colour is a COLORREF, 0x00BBGGRR.
      Assert.Equal(Color.FromArgb(0x11, 0x22, 0x33), Painted());

      // With no shell colour the default control colour is used; the comparison uses ARGB values
      // because Color equality also compares the known-colour name.
      myIde.SysColor = null;
      Assert.Equal(Control.DefaultBackColor.ToArgb(), Painted().ToArgb());
    }
  }
}
