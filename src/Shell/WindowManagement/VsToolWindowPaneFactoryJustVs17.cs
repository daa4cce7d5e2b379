using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.ToolWindowManagement;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.NetFX.Media.Colors;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Shell;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.WindowManagement
{
  /// <summary>
  /// Creates one WinForms tool window pane per id and reuses it for the life of the process.
  /// </summary>
  [ShellComponent(Instantiation.DemandAnyThreadSafe)]
  public class VsToolWindowPaneFactoryJustVs17 : VsToolWindowPaneFactory
  {
  	[CanBeNull]
  	private IVsUIShell2 myVsUiShell2;
  	public VsToolWindowPaneFactoryJustVs17([NotNull] RawVsServiceProvider serviceProvider) : base(serviceProvider)
  	{
  	}
  	public override IVsToolWindowPane GetOrCreateToolWindowPane(ToolWindowId id)
  	{
  		// The shell service is fetched lazily on first use and may stay null; the pane then falls
  		// back to the default back color.
  		if (myVsUiShell2 == null)
  			myVsUiShell2 = myServiceProvider.TryGetService<SVsUIShell, IVsUIShell2>();
  	
  		return GetOrCreateToolWindowPane17(id, myVsUiShell2);
  	}
  	public static IVsToolWindowPane GetOrCreateToolWindowPane17(ToolWindowId id, IVsUIShell2 vsUiShell2)
  	{
  		// The map is static, so a second factory instance returns the same pane for an id instead
  		// of creating another one.
  		return ourIdToPaneMap.GetOrCreateValue(id, () =>
  		{
  			// Panes live forever, so the eternal lifetime owns the root control and the creation
  			// notification.
  			var lifetime = Lifetime.Eternal;
  			VsWinFormsToolWindowPane17 pane = new VsWinFormsToolWindowPane17(lifetime, vsUiShell2, id.StringId);
  			OnPaneCreated(lifetime, id);
  			return pane;
  		});
  	}
  }
  /// <summary>
  /// Tool window pane that hosts a WinForms root control and takes its background from the frame or
  /// the shell theme.
  /// </summary>
  internal class VsWinFormsToolWindowPane17 : ToolWindowPane, IVsToolWindowPane, IVsDpiAware
  {
  	private readonly IVsUIShell2 myVsUiShell2;
  	private readonly VsToolWindowPaneRootControl myUserControl;
  	[CanBeNull]
  	private VsToolWindowFrame myWindowFrame;
  	public VsWinFormsToolWindowPane17(Lifetime eternalLifetime, [CanBeNull] IVsUIShell2 vsUiShell2, string controlId)
  	{
  		myVsUiShell2 = vsUiShell2;
  		// The color is computed through a callback, so it always reflects whether a frame is
  		// attached at that moment.
  		myUserControl = new VsToolWindowPaneRootControl(GetBackgroundColor) {Name = controlId};
  	
  		eternalLifetime.AddDispose(myUserControl);
  	}
  	
  	IProperty<EitherControl> IVsToolWindowPane.HostedControl => myUserControl.HostedControl;
  	void IVsToolWindowPane.PutIntoFrame(Lifetime lifetime, VsToolWindowFrame frame)
  	{
  		// The frame reference is cleared when the lifetime ends, so the background falls back to
  		// the shell color after the frame goes away.
  		lifetime.Bracket(() => myWindowFrame = frame, () => myWindowFrame = null);
  	}
  	public override IWin32Window Window => myUserControl;
  	
  	protected override bool PreProcessMessage(ref Message msg)
  	{
  		const int wmKeyDown = 0x0100;
  		const int vkTab = 0x09;
  
  		// The high bit of the key state means Ctrl is down (the low bit is only its toggle); only
  		// Ctrl+Tab is caught, and plain Tab still moves focus inside the pane.
  		if (msg.Msg == wmKeyDown && msg.WParam == (IntPtr) vkTab && (User32Dll.GetKeyState(VirtualCodes.Control) & 0x8000) != 0)
  		{
  			// Don't allow focus to be moved out of the tool window using Ctrl+Tab
  			return false;
  		}
  
  		return base.PreProcessMessage(ref msg);
  	}
  	uint IVsDpiAware.Mode => (uint) _DpiAwarenessContext.DPI_AWARENESS_CONTEXT_SYSTEM_AWARE;
  	/// <summary>
  	/// Prefers the frame's theme color, then the shell system color, and otherwise the WinForms
  	/// default.
  	/// </summary>
  	private Color GetBackgroundColor()
  	{
  		var color = Control.DefaultBackColor;
  	
  		if (myWindowFrame != null)
  		{
  			color = myWindowFrame.ToolWindowBackground.Value.ToWinFormsColor();
  		}
  		else if (myVsUiShell2 != null)
  		{
  			if (ErrorHandler.Succeeded(myVsUiShell2.GetVSSysColorEx((int) __VSSYSCOLOREX.VSCOLOR_TOOLWINDOW_BACKGROUND, out var colorRef)))
  			{
  				// The returned value is a COLORREF (0x00BBGGRR) with no alpha byte, so it is read as an
  				// opaque colour; for example 0x00112233 becomes red 0x33, green 0x22, blue 0x11.
  				color = ColorTranslator.FromWin32(unchecked((int) colorRef));
  			}
  		}
  	
  		return color;
  	}
  }
}
