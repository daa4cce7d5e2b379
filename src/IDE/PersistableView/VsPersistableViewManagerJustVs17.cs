/*
 * Opens persistable documents as Visual Studio editor windows. CreatePersistableView fetches the
 * shell's open-document service on its first call and ties the view's lifetime to this component's
 * lifetime. It then registers the document in a UI hierarchy shared by the views this manager
 * makes, and builds a window pane that opens the editor using the editor factory's type GUID. The
 * constructor keeps its own copies of the services it also passes to the base class, so the
 * override can use them.
 */
using JetBrains.Application;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Icons;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.Parts;
using JetBrains.Application.Shortcuts.ShortcutManager;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Lifetimes;
using JetBrains.TextControl;
using JetBrains.Util;
using JetBrains.VsIntegration.IDE.PersistableView;
using JetBrains.VsIntegration.Shell;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.Util;
using JetBrains.VsIntegration.Util.EditorFactory;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
namespace JetBrains.Platform.VisualStudio.JustVs17.IDE.PersistableView
{
  [ShellComponent(Instantiation.DemandAnyThreadUnsafe)]
  [ZoneMarker(typeof(ITextControlsZone))]
  public class VsPersistableViewManagerJustVs17 : VsPersistableViewManager
  {
  	/// <summary>
  	/// Not readonly: it is filled on the first CreatePersistableView call, and while the service
  	/// can't be found it stays null and is looked up again on the next call.
  	/// </summary>
  	private IVsUIShellOpenDocument myVsUiShellOpenDocument;
  	private readonly Lifetime myLifetime;
  	private readonly RawVsServiceProvider myServiceProviderForEditor;
  	private readonly VsWindowFrameManager myVsWindowFrameManager;
  	private readonly IWindowsHookManager myWindowsHookManager;
  	private readonly IThemedIconManager myThemedIconManager;
  	private readonly VsPersistableViewEditorFactory myVsPersistableViewEditorFactory;
  	private readonly VsUIHierarchy myVsUiHierarchy;
  	public VsPersistableViewManagerJustVs17(
  		Lifetime lifetime,
  		RawVsServiceProvider vsServiceProviderRaw,
  		VsWindowFrameManager vsWindowFrameManager,
  		IWindowsHookManager hookman,
  		IThemedIconManager themedIconManager,
  		VsPersistableViewEditorFactory vsPersistableViewEditorFactory,
  		IWindowBranding windowBranding) : base(
  		lifetime, vsServiceProviderRaw, vsWindowFrameManager, hookman, themedIconManager, vsPersistableViewEditorFactory, windowBranding)
  	{
  		myLifetime = lifetime;
  		myServiceProviderForEditor = vsServiceProviderRaw;
  		myVsWindowFrameManager = vsWindowFrameManager;
  		myWindowsHookManager = hookman;
  		myThemedIconManager = themedIconManager;
  		myVsPersistableViewEditorFactory = vsPersistableViewEditorFactory;
  		// One hierarchy is built per manager, and every document registered by
  		// CreatePersistableView goes into it.
  		myVsUiHierarchy = new VsUIHierarchy(windowBranding);
  	}
  	public override IPersistableView CreatePersistableView(LifetimeDefinition lifetimeDefinition, PersistableDocument persistableDocument, IAutomation content, ShortcutScope shortcutScope = ShortcutScope.Application)
  	{
  		if (myVsUiShellOpenDocument == null)
  		{
  			myVsUiShellOpenDocument = myServiceProviderForEditor.TryGetService<SVsUIShellOpenDocument, IVsUIShellOpenDocument>();
  		}
  	
  		// A child of the component lifetime, synchronized with the caller's definition so that
  		// ending either one also ends the other; a view therefore closes when this component is
  		// shut down.
  		var manualLifetime = Lifetime.Define(myLifetime);
  		Lifetime.Synchronize(manualLifetime, lifetimeDefinition);
  	
  		var pd = new PersistableDocumentRegisteredInVsHierarchy(lifetimeDefinition.Lifetime, persistableDocument, myVsUiHierarchy, myThemedIconManager);
  	
  		// The factory's type GUID is handed to the pane as the identity of the editor factory used
  		// to open the document.
  		var persistableViewWindowPane = new VsPersistableViewWindowPane17(lifetimeDefinition, pd, content, myVsPersistableViewEditorFactory.GetType().GUID);
  		persistableViewWindowPane.OpenVsEditor(myVsUiShellOpenDocument, myServiceProviderForEditor, myVsWindowFrameManager, myWindowsHookManager, shortcutScope);
  		return persistableViewWindowPane;
  	}
  }
}
