/*
 * Hosts a WinForms content control in a Visual Studio document tab, with the pane also acting as
 * its own document data, so the shell's open, dirty, save and close requests reach a persistable
 * document. After construction, OpenVsEditor must be called once: it opens the custom editor with
 * this object as doc data, wraps the returned frame and attaches the content control to it.
 * Closing converges from both sides, because the shell's Close terminates the lifetime definition,
 * and ending the lifetime closes the frame with save-if-dirty. Dirty state and save requests go to
 * the document's IsDirty property and SaveRequested signal.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.Shortcuts.ShortcutManager;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Application.UI.WindowManagement;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.UI.CrossFramework;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.IDE.PersistableView;
using JetBrains.VsIntegration.Shell.ActionManagement;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.VsShell.Shell.IVsWindowFrame;

namespace JetBrains.Platform.VisualStudio.JustVs17.IDE.PersistableView
{
  internal partial class VsPersistableViewWindowPane17 : WindowPane, IVsPersistDocData2, IVsPersistDocData, IPersistableView, IVsExtensibleObject, IVsDpiAware
  {
    /// <summary>
    /// Passed to OpenSpecificEditor as the editor type and reported back from GetGuidEditorType, so
    /// both must agree.
    /// </summary>
    private readonly Guid myEditorFactoryTypeGuid;

    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly VsPersistableViewManager.PersistableDocumentRegisteredInVsHierarchy myPerDocVs;
    private readonly Control myContentControl;
    private readonly Lifetime myLifetime;
    /// <summary>
    /// Set by the first OpenVsEditor call, after which a second call throws, so a pane is bound to
    /// at most one frame.
    /// </summary>
    private bool myIsEverOpened;
    /// <summary>
    /// Stays null until OpenVsEditor runs, which is why members test IsNull or IsNotNull before
    /// using it.
    /// </summary>
    private IVsWindowFrame myVsWindowFrame;
    private readonly MyCommandTarget myCommandTarget;

    public VsPersistableViewWindowPane17([NotNull] LifetimeDefinition lifetimeDefinition,
      [NotNull] VsPersistableViewManager.PersistableDocumentRegisteredInVsHierarchy perdoc,
      [NotNull] IAutomation content, Guid editorFactoryTypeGuid)
      : base((System.IServiceProvider) null)
    {
      if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
      if (perdoc == null) throw new ArgumentNullException("perdoc");
      if (content == null) throw new ArgumentNullException("content");

      myLifetimeDefinition = lifetimeDefinition;
      myPerDocVs = perdoc;
      // The automation content is turned into a WinForms control, which serves as the pane's
      // Window and fills it.
      myContentControl = EitherControl.FromAutomation(content).Control;
      myLifetime = lifetimeDefinition.Lifetime;
      myEditorFactoryTypeGuid = editorFactoryTypeGuid;

      myContentControl.Dock = DockStyle.Fill;

      myCommandTarget = new MyCommandTarget(this);

      // However the lifetime ends, the VS frame is asked to close and save if dirty.
      myLifetime.AddAction(() => JetCloseCore());

      // Trace logging of dirty changes and save firings is kept only while the lifetime lasts.
      if (Logger.Interface.IsTraceEnabled())
      {
        myPerDocVs.PersistableDocument.IsDirty.LogChanges(myLifetime, this);
        myPerDocVs.PersistableDocument.SaveRequested.LogFirings(myLifetime, this);
      }
    }

    [CanBeNull]
    public IOleCommandTarget OleCommandTarget { get; set; }

    public WindowFrame JetWindowFrame { get; private set; }

    internal unsafe void OpenVsEditor(
      [NotNull] IVsUIShellOpenDocument ivsUiShellOpenDocument,
      [NotNull] RawVsServiceProvider serviceProviderForEditor,
      [NotNull] VsWindowFrameManager vsWindowFrameManager,
      [NotNull] IWindowsHookManager windowsHookManager,
      ShortcutScope shortcutScope)
    {
      if (serviceProviderForEditor == null) throw new ArgumentNullException("serviceProviderForEditor");
      if (ivsUiShellOpenDocument == null) throw new ArgumentNullException("ivsUiShellOpenDocument");
      if (vsWindowFrameManager == null) throw new ArgumentNullException("vsWindowFrameManager");
      if (windowsHookManager == null) throw new ArgumentNullException("windowsHookManager");

      // Opening an editor for a pane whose lifetime has already ended is refused.
      myLifetime.AssertIsAlive();

      if (myIsEverOpened)
        throw new InvalidOperationException("This window pane has already been opened as a document tab, and cannot be reused.");
      myIsEverOpened = true;

      // Passing this object's IUnknown as punkDocData makes VS use the pane itself as the document
      // data. The reference taken here is released in finally whether or not opening succeeds.
      IntPtr punkDocDataToUse = Marshal.GetIUnknownForObject(this);
      try
      {
        Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame ppWindowFrame;
        Guid logicalView = VsConstants.LOGVIEWID_Primary;
        var editorFactoryType = myEditorFactoryTypeGuid;
        // The moniker serves both as the document name and as the owner caption, and a failing
        // HRESULT throws with the given message.
        HResultsEx.AssertSucceeded(ivsUiShellOpenDocument.OpenSpecificEditor(
          0, myPerDocVs.PersistableDocument.Moniker, ref editorFactoryType, null, ref logicalView,
          myPerDocVs.PersistableDocument.Moniker, (IVsUIHierarchy) myPerDocVs.VsHierarchyItem.HierarchyObject, (uint) myPerDocVs.VsHierarchyItem.ItemId,
          punkDocDataToUse, (IServiceProvider) serviceProviderForEditor.Value, out ppWindowFrame),
          "Could not open the custom editor for the persistable view.");

        myVsWindowFrame = IVsWindowFrame.FromObject(ppWindowFrame);

        // Setting the frame's command UI guid to the text editor scope lets text-editor shortcuts
        // apply in this tab. Any failure here is swallowed so opening still completes.
        if (shortcutScope == ShortcutScope.TextEditor)
          Logger.CatchSilent(() =>
          {
            var textEditorScopeGuid = VsCommandScope.TextEditor.Guid;
            return ppWindowFrame.SetGuidProperty((int) __VSFPROPID.VSFPROPID_CmdUIGuid, ref textEditorScopeGuid);
          }, 0);
      }
      finally
      {
        Marshal.Release(punkDocDataToUse);
      }

      // The wrapped frame and the attachment of the content control's native handle both live only
      // as long as myLifetime.
      JetWindowFrame = vsWindowFrameManager.CreateFromVsWindowFrame(myLifetime, myVsWindowFrame);
      JetWindowFrame.AttachToRootParentLive(myLifetime, (void*) myContentControl.Handle, windowsHookManager);
    }

    protected override object GetService(Type serviceType)
    {
      // The shell queries for IOleCommandTarget through the pane, so commands reach
      // myCommandTarget.
      if (typeof (IOleCommandTarget) == serviceType)
        return myCommandTarget;
      return base.GetService(serviceType);
    }

    protected override unsafe bool PreProcessMessage(ref Message m)
    {
      // VS96317 Focus may be out in another part of Window: dockable window, code editor, toolbar -- not only in 'this.Window'!
      void* focus = User32Dll.GetFocus();
      // Messages are handled only when focus sits inside this pane's window, since focus may be in
      // another tool window, editor or toolbar.
      if (focus == null || User32Dll.IsChild((void*) Window.Handle, focus) == 0)
        return false;

      // VS82776 Translate native messages to Winforms ones
      var control = Control.FromChildHandle((IntPtr) focus);
      // The WinForms control owning the focused native handle gets to preprocess; if no such
      // control exists the message goes on unhandled.
      if (control == null)
        return false;
      return control.PreProcessMessage(ref m);
    }

    public override IWin32Window Window
    {
      get { return myContentControl; }
    }

    void IPersistableView.Open()
    {
      // Before OpenVsEditor there is no frame, so Open does nothing.
      if (myVsWindowFrame.IsNotNull)
        myVsWindowFrame.Show();
    }

    void IPersistableView.Close()
    {
      JetCloseCore();
    }

    WindowFrame IPersistableView.WindowFrame
    {
      get { return JetWindowFrame; }
    }

    private void JetCloseCore()
    {
      if (myVsWindowFrame.IsNotNull)
        Logger.CatchSilent(() => myVsWindowFrame.CloseFrame(VsShell.FRAMECLOSE.FRAMECLOSE_SaveIfDirty));
    }

    public PersistableDocument Document
    {
      get { return myPerDocVs.PersistableDocument; }
    }

    public string ViewCaption
    {
      get
      {
        // Without a frame the getter returns "Unknown" and the setter is ignored.
        if (!myVsWindowFrame.IsNull)
          return myVsWindowFrame.GetProperty<string>(VsShell.VSFPROPID.VSFPROPID_OwnerCaption);
        return "Unknown";
      }
      set
      {
        if (myVsWindowFrame.IsNotNull)
          myVsWindowFrame.SetProperty<string>(VsShell.VSFPROPID.VSFPROPID_OwnerCaption, value);
      }
    }

    // IVsPersistDocData

    public int GetAutomationObject(string pszPropName, out object ppDisp)
    {
      // Automation objects are not supported, so a placeholder object is returned with E_FAIL.
      ppDisp = new object();
      return VSConstants.E_FAIL;
    }

    int IVsPersistDocData2.Close()
    {
      return VsCloseCore();
    }

    int IVsPersistDocData.Close()
    {
      return VsCloseCore();
    }

    private int VsCloseCore()
    {
      // Both IVsPersistDocData and IVsPersistDocData2 Close land here, and ending the lifetime
      // runs JetCloseCore and every other action tied to myLifetime.
      myLifetimeDefinition.Terminate();
      return VSConstants.S_OK;
    }

    public int GetGuidEditorType(out Guid pClassID)
    {
      pClassID = myEditorFactoryTypeGuid;
      return VSConstants.S_OK;
    }

    public int IsDocDataDirty(out int pfDirty)
    {
      // The document's boolean dirty flag becomes 1 or 0 for the shell.
      pfDirty = myPerDocVs.PersistableDocument.IsDirty.Value.ToInt();
      return VSConstants.S_OK;
    }

    public int IsDocDataReadOnly(out int pfReadOnly)
    {
      // The document is always reported writable and not reloadable.
      pfReadOnly = 0;
      return VSConstants.S_OK;
    }

    public int IsDocDataReloadable(out int pfReloadable)
    {
      pfReloadable = 0;
      return VSConstants.S_OK;
    }

    public int LoadDocData(string pszMkDocument)
    {
      // Load, register, reload, rename, read-only and untitled-path requests are acknowledged
      // without action, since the content lives in the persistable document.
      return VSConstants.S_OK;
    }

    public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
    {
      return VSConstants.S_OK;
    }

    public int ReloadDocData(uint grfFlags)
    {
      return VSConstants.S_OK;
    }

    public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
    {
      return VSConstants.S_OK;
    }

    public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
    {
      // Saving is left to whoever listens to SaveRequested. The shell is told the moniker is
      // unchanged, and pfSaveCanceled gets S_OK, which is 0, meaning not canceled.
      myPerDocVs.PersistableDocument.SaveRequested.Fire();
      pbstrMkDocumentNew = null;
      pfSaveCanceled = VSConstants.S_OK;
      return VSConstants.S_OK;
    }

    public int SetDocDataDirty(int fDirty)
    {
      // A dirty flag set by the shell is written back so IsDirty stays the single source of state.
      myPerDocVs.PersistableDocument.IsDirty.Value = fDirty.ToBool();
      return VSConstants.S_OK;
    }

    public int SetDocDataReadOnly(int fReadOnly)
    {
      return VSConstants.S_OK;
    }

    public int SetUntitledDocPath(string pszDocDataPath)
    {
      return VSConstants.S_OK;
    }

    uint IVsDpiAware.Mode
    {
      // Asks the shell for per-monitor display scaling.
      get { return (uint) __VSDPIMODE.VSDM_PerMonitor; }
    }
  }
}
