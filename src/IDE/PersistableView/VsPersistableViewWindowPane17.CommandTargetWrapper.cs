/*
 * Wraps a command target so the shell's standard Save and Save As commands behave as this pane
 * chooses, and passes every other command on to the owner's original OleCommandTarget. Exec runs
 * the owner's SaveDocData for Save. QueryStatus reports Save as enabled and Save As as supported
 * but hidden. Anything else is forwarded, or answered with "not supported" when the owner has no
 * target.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.UI.PersistableDocument;
using JetBrains.VsIntegration.Interop.Declarations;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;

namespace JetBrains.Platform.VisualStudio.JustVs17.IDE.PersistableView
{
  internal partial class VsPersistableViewWindowPane17 : WindowPane, IVsPersistDocData2, IVsPersistDocData, IPersistableView, IVsExtensibleObject, IVsDpiAware
  {
    #region IOleCommandTarget wrapper

    private class MyCommandTarget : IOleCommandTarget
    {
      /// <summary>
      /// Both SaveDocData and OleCommandTarget are read from the owner on each call, so a target
      /// assigned after construction is still used.
      /// </summary>
      private readonly VsPersistableViewWindowPane17 myOwner;

      public MyCommandTarget(VsPersistableViewWindowPane17 owner)
      {
        myOwner = owner;
      }

      public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
      {
        if (pguidCmdGroup == VsKnownCommands.VsStd97CmdGuid)
        {
          // The unsigned command id is reinterpreted bit for bit as an int, so any value maps onto
          // the enum without an overflow exception.
          VsKnownCommands.VSStd97CmdID cmdId = (VsKnownCommands.VSStd97CmdID) unchecked((int) nCmdID);
          switch (cmdId)
          {
            case VsKnownCommands.VSStd97CmdID.SaveProjectItem:
              // Save is handled here and not forwarded; the outputs of SaveDocData are discarded
              // and S_OK is returned.
              myOwner.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out _, out _);
              return VSConstants.S_OK;
          }
        }

        // Forward to original command target
        if (myOwner.OleCommandTarget == null)
          return (int) OLECMDERR.OLECMDERR_E_NOTSUPPORTED;
        return myOwner.OleCommandTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
      }

      public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, [NotNull] OLECMD[] prgCmds, IntPtr pCmdText)
      {
        if (pguidCmdGroup == VsKnownCommands.VsStd97CmdGuid)
        {
          // This stays true only if every entry in the array is one of the two save commands. Any
          // other command sends the whole array on to the original target, which then also sees
          // the entries already filled in here.
          bool handledFully = true;
          for (int i = 0; i < prgCmds.Length; ++i)
          {
            var cmdId = (VsKnownCommands.VSStd97CmdID) unchecked((int) prgCmds[i].cmdID);
            switch (cmdId)
            {
              case VsKnownCommands.VSStd97CmdID.SaveProjectItemAs:
                // 'Save As' is supported but hidden.
                prgCmds[i].cmdf = (uint) (OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                break;

              case VsKnownCommands.VSStd97CmdID.SaveProjectItem:
                prgCmds[i].cmdf = (uint) (OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                break;
              default:
                handledFully = false;
                break;
            }
          }
          if (handledFully)
            return VSConstants.S_OK;
        }

        // Forward to original command target.
        if (myOwner.OleCommandTarget == null)
          return (int) OLECMDERR.OLECMDERR_E_NOTSUPPORTED;
        return myOwner.OleCommandTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
      }
    }
    #endregion
  }
}
