using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application.UI.ToolWindowManagement;
using JetBrains.Application.UI.WindowManagement;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.NetFX.Media.Colors;
using JetBrains.VsIntegration.Util;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.VsShell.Shell.IVsWindowFrame;

namespace JetBrains.VsIntegration.UI.WindowManagement
{
  /// <summary>A tool window pane that hosts one control at a time.</summary>
  public interface IVsToolWindowPane
  {
    IProperty<EitherControl> HostedControl { get; }

    /// <summary>Tells the pane which frame shows it, for as long as the lifetime lasts.</summary>
    void PutIntoFrame(Lifetime lifetime, VsToolWindowFrame frame);
  }

  /// <summary>A tool window frame and its theme.</summary>
  public class VsToolWindowFrame
  {
    public IProperty<JetRgbaColor> ToolWindowBackground { get; } = new Property<JetRgbaColor>("ToolWindowBackground");
  }

  /// <summary>Makes the panes of the tool windows, one per id for the whole process.</summary>
  public abstract class VsToolWindowPaneFactory
  {
    protected static readonly Dictionary<ToolWindowId, IVsToolWindowPane> ourIdToPaneMap = new Dictionary<ToolWindowId, IVsToolWindowPane>();

    protected readonly RawVsServiceProvider myServiceProvider;

    protected VsToolWindowPaneFactory(RawVsServiceProvider serviceProvider)
    {
      myServiceProvider = serviceProvider;
    }

    public abstract IVsToolWindowPane GetOrCreateToolWindowPane(ToolWindowId id);

    protected static void OnPaneCreated(Lifetime lifetime, ToolWindowId id)
    {
      Logger.Interface.Verbose("Tool window pane {0} created.", id.StringId);
      lifetime.OnTermination(() => Logger.Interface.Verbose("Tool window pane {0} ended.", id.StringId));
    }
  }

  /// <summary>
  /// The root control of a tool window pane: hosts one control of HostedControl at a time, docked
  /// to fill, and paints the background in the colour the function gives.
  /// </summary>
  public class VsToolWindowPaneRootControl : UserControl
  {
    private readonly Func<Color> myBackgroundColor;
    private readonly LifetimeDefinition myLifetimeDefinition = new LifetimeDefinition();

    public VsToolWindowPaneRootControl(Func<Color> backgroundColor)
    {
      myBackgroundColor = backgroundColor;
      HostedControl.ForEachValue_NotNull(myLifetimeDefinition.Lifetime, (lifetime, value) =>
      {
        var control = value.Control;
        lifetime.Bracket(() =>
        {
          control.Dock = DockStyle.Fill;
          Controls.Add(control);
        }, () => Controls.Remove(control));
      });
    }

    public IProperty<EitherControl> HostedControl { get; } = new Property<EitherControl>("HostedControl");

    protected override void OnPaintBackground(PaintEventArgs args)
    {
      Logger.Catch(() =>
      {
        using (var brush = new SolidBrush(myBackgroundColor()))
          args.Graphics.FillRectangle(brush, args.ClipRectangle);
      });
    }

    protected override void Dispose(bool disposing)
    {
      myLifetimeDefinition.Terminate();
      base.Dispose(disposing);
    }
  }

  /// <summary>Wraps the IDE's window frames.</summary>
  public class VsWindowFrameManager
  {
    public WindowFrame CreateFromVsWindowFrame(Lifetime lifetime, IVsWindowFrame frame)
    {
      lifetime.AssertIsAlive();
      return new WindowFrame(frame);
    }
  }
}
