using System;
using System.Linq;
using System.Windows.Forms;
using IdeStandIn;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.Application.Shortcuts.ShortcutManager;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.Application.UI.UIAutomation;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.IDE.PersistableView;
using JetBrains.VsIntegration.UI.WindowManagement;
using JetBrains.VsIntegration.Util;
using JetBrains.VsIntegration.Util.EditorFactory;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace JetBrains.Platform.VisualStudio.JustVs17.Tests
{
  public class PersistableViewTests
  {
    private readonly StandInIde myIde = new StandInIde().RegisterStandardServices();
    private readonly LifetimeDefinition myManagerLifetime = new LifetimeDefinition();
    private readonly LifetimeDefinition myViewLifetime = new LifetimeDefinition();
    private readonly PersistableDocument myDocument = new PersistableDocument("notes.txt");
    /// <summary>
    /// Kept in a field because Exec and QueryStatus take the command group by ref.
    /// </summary>
    private Guid myGroup = VSConstants.GUID_VSStandardCommandSet97;

    /// <summary>
    /// Minimal view content: a WinForms TextBox that also implements IAutomation and adds no
    /// members.
    /// </summary>
    private class Content : TextBox, IAutomation
    {
    }

    /// <summary>
    /// Empty hook manager passed to the view manager in place of a real one.
    /// </summary>
    private class NoWindowsHooks : IWindowsHookManager
    {
    }

    /// <summary>
    /// Records the last executed command id and reports every queried command as supported but not
    /// enabled. This lets forwarded queries be told apart from the view's own answers.
    /// </summary>
    private class InnerTarget : IOleCommandTarget
    {
      public uint LastCommand;

      public int Exec(ref Guid group, uint id, uint options, IntPtr input, IntPtr output)
      {
        LastCommand = id;
        return VSConstants.S_OK;
      }

      public int QueryStatus(ref Guid group, uint count, OLECMD[] commands, IntPtr text)
      {
        // Marks every entry in the array and does not use the count argument.
        foreach (var i in Enumerable.Range(0, commands.Length))
          commands[i].cmdf = (uint) OLECMDF.OLECMDF_SUPPORTED;
        return VSConstants.S_OK;
      }
    }

    private VsPersistableViewWindowPane17 Open(ShortcutScope scope = ShortcutScope.Application)
    {
      var manager = new VsPersistableViewManagerJustVs17(myManagerLifetime.Lifetime, new RawVsServiceProvider(myIde), new VsWindowFrameManager(),
        new NoWindowsHooks(), null, new VsPersistableViewEditorFactory(), null);
      // The cast relies on the manager returning the Visual Studio 17 window pane type.
      return (VsPersistableViewWindowPane17) manager.CreatePersistableView(myViewLifetime, myDocument, new Content(), scope);
    }

    private static OLECMD Command(VSConstants.VSStd97CmdID id) => new OLECMD {cmdID = (uint) id};

    [Fact]
    public void OpensAFrameForTheRegisteredDocumentInTheScope()
    {
      // The first view keeps application scope and renames its caption, and the second uses text
      // editor scope; they become frames 0 and 1.
      Open().ViewCaption = "changed";
      Open(ShortcutScope.TextEditor);

      var (plain, editor) = (myIde.Frames[0], myIde.Frames[1]);
      Assert.Equal("changed", plain.Caption);
      Assert.Equal("notes.txt", editor.Caption);
      // An application-scope frame has no command UI GUID, while the text-editor-scope frame
      // reports the text editor factory GUID.
      Assert.Equal(VSConstants.E_NOTIMPL, plain.GetGuidProperty((int) __VSFPROPID.VSFPROPID_CmdUIGuid, out _));
      editor.GetGuidProperty((int) __VSFPROPID.VSFPROPID_CmdUIGuid, out var commandUi);
      Assert.Equal(VSConstants.GUID_TextEditorFactory, commandUi);
    }

    [Fact]
    public void SaveIsHandledHereAndOtherCommandsGoToTheInnerTarget()
    {
      var view = Open();
      // The command target is fetched as a service from the view, not by casting the view.
      var commands = (IOleCommandTarget) ((System.IServiceProvider) view).GetService(typeof(IOleCommandTarget));
      var saves = 0;
      myDocument.SaveRequested.Advise(myViewLifetime.Lifetime, () => saves++);

      // With no inner target set, Save is handled by raising the document's SaveRequested signal,
      // and Copy comes back as not supported.
      Assert.Equal(VSConstants.S_OK, commands.Exec(ref myGroup, (uint) VSConstants.VSStd97CmdID.SaveProjectItem, 0, IntPtr.Zero, IntPtr.Zero));
      Assert.Equal(1, saves);
      var notSupported = (int) Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
      Assert.Equal(notSupported, commands.Exec(ref myGroup, (uint) VSConstants.VSStd97CmdID.Copy, 0, IntPtr.Zero, IntPtr.Zero));

      var saveCommands = new[] {Command(VSConstants.VSStd97CmdID.SaveProjectItem), Command(VSConstants.VSStd97CmdID.SaveProjectItemAs)};
      // Save is supported and enabled, while Save As is supported but invisible.
      Assert.Equal(VSConstants.S_OK, commands.QueryStatus(ref myGroup, 2, saveCommands, IntPtr.Zero));
      Assert.Equal((uint) (OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED), saveCommands[0].cmdf);
      Assert.Equal((uint) (OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE), saveCommands[1].cmdf);
      // While there is no inner target, one unknown command in the batch makes the whole query
      // return not supported.
      Assert.Equal(notSupported, commands.QueryStatus(ref myGroup, 2, new[] {saveCommands[0], Command(VSConstants.VSStd97CmdID.Copy)}, IntPtr.Zero));

      var inner = new InnerTarget();
      // Once an inner target is set, commands the view does not handle are forwarded to it, and in
      // a mixed query the forwarded entry gets the inner target's flags.
      view.OleCommandTarget = inner;
      Assert.Equal(VSConstants.S_OK, commands.Exec(ref myGroup, (uint) VSConstants.VSStd97CmdID.Copy, 0, IntPtr.Zero, IntPtr.Zero));
      Assert.Equal((uint) VSConstants.VSStd97CmdID.Copy, inner.LastCommand);
      var mixed = new[] {Command(VSConstants.VSStd97CmdID.SaveProjectItem), Command(VSConstants.VSStd97CmdID.Copy)};
      Assert.Equal(VSConstants.S_OK, commands.QueryStatus(ref myGroup, 2, mixed, IntPtr.Zero));
      Assert.Equal((uint) OLECMDF.OLECMDF_SUPPORTED, mixed[1].cmdf);
    }

    [Fact]
    public void DirtyFlagFlowsBothWaysAndClosingSavesIt()
    {
      var view = Open();
      var docData = (IVsPersistDocData) view;
      var saves = 0;
      // Subscribed on the manager lifetime so that the counter still receives the save raised when
      // the view lifetime ends below.
      myDocument.SaveRequested.Advise(myManagerLifetime.Lifetime, () => saves++);

      // Dirty state set on the document reads back as 1 through IVsPersistDocData, and clearing it
      // through IVsPersistDocData2 clears the document's flag.
      myDocument.IsDirty.Value = true;
      docData.IsDocDataDirty(out var dirty);
      Assert.Equal(1, dirty);
      ((IVsPersistDocData2) view).SetDocDataDirty(0);
      Assert.False(myDocument.IsDirty.Value);

      // Ending the view's lifetime closes the frame, which saves the dirty document first.
      myDocument.IsDirty.Value = true;
      myViewLifetime.Terminate();
      Assert.True(myIde.Frames.Single().IsClosed);
      Assert.Equal(1, saves);
    }

    [Fact]
    public void ClosingFromTheIdeOrTheManagerEndsTheView()
    {
      var view = Open();
      // A close coming from the IDE returns S_OK, ends the view lifetime and closes the frame.
      Assert.Equal(VSConstants.S_OK, ((IVsPersistDocData) view).Close());
      Assert.False(myViewLifetime.Lifetime.IsAlive);
      Assert.True(myIde.Frames.Single().IsClosed);

      var second = new LifetimeDefinition();
      // A second manager on the same manager lifetime opens another view without a scope argument;
      // ending that lifetime must end the view and close its frame.
      new VsPersistableViewManagerJustVs17(myManagerLifetime.Lifetime, new RawVsServiceProvider(myIde), new VsWindowFrameManager(), new NoWindowsHooks(), null,
        new VsPersistableViewEditorFactory(), null).CreatePersistableView(second, new PersistableDocument("other.txt"), new Content());
      myManagerLifetime.Terminate();
      Assert.False(second.Lifetime.IsAlive);
      Assert.True(myIde.Frames.Last().IsClosed);
    }
  }
}
