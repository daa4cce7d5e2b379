/*
 * Intercepts the standard Save command for the owning pane and passes every other command on to
 * the owner's OleCommandTarget, answering not-supported when that target is null. Exec saves
 * through the owner's SaveDocData. QueryStatus marks Save as enabled and Save As as supported but
 * invisible. It answers a batch itself only when every queried command is one of those two.
 */
using System;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.VsIntegration.Interop.Declarations;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.Platform.VisualStudio.JustVs17.IDE.PersistableView
{
  internal partial class VsPersistableViewWindowPane17 : WindowPane,
    IVsPersistDocData2, IVsPersistDocData, IPersistableView, IVsExtensibleObject, IVsDpiAware
  {
    private class MyCommandTarget : IOleCommandTarget
    {
      private readonly VsPersistableViewWindowPane17 myOwner;

      public MyCommandTarget(VsPersistableViewWindowPane17 owner)
      {
        myOwner = owner;
      }

      public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
      {
        // Just process 'Save' command, pass other commands to inner handler.
        if (pguidCmdGroup == VsKnownCommands.VsStd97CmdGuid && nCmdID == (uint)VsKnownCommands.VSStd97CmdID.SaveProjectItem)
        {
          // The new name and cancel flag are discarded, and S_OK is returned whether or not the
          // save went ahead.
          myOwner.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out var newDocumentName, out var saveCanceled);
          return VSConstants.S_OK;
        }

        return myOwner.OleCommandTarget?.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) ?? unchecked((int) Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);
      }

      public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
      {
        if (pguidCmdGroup == VsKnownCommands.VsStd97CmdGuid)
        {
          var allCmds = true;
          for (var i = 0; i < prgCmds.Length; i++)
          {
            // Each entry's cmdf is written in place, so a batch later passed on still carries any
            // Save or Save As flags set here.
            switch ((VsKnownCommands.VSStd97CmdID)prgCmds[i].cmdID)
            {
              case VsKnownCommands.VSStd97CmdID.SaveProjectItemAs:
                prgCmds[i].cmdf = (int)OLECMDF.OLECMDF_SUPPORTED | (int)OLECMDF.OLECMDF_INVISIBLE;
                break;
              case VsKnownCommands.VSStd97CmdID.SaveProjectItem:
                prgCmds[i].cmdf = (int)OLECMDF.OLECMDF_SUPPORTED | (int)OLECMDF.OLECMDF_ENABLED;
                break;
              default:
                // A single unknown command in the batch hands the whole batch to the inner target.
                allCmds = false;
                break;
            }
          }

          if (allCmds)
            return VSConstants.S_OK;
        }

        // Reached for other command groups and for mixed Std97 batches.
        return myOwner.OleCommandTarget?.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText) ?? unchecked((int) Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);
      }
    }
  }
}
