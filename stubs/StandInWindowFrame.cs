// Stand-in for the IDE's window frame: Show puts the pane's window into a form; closing saves a dirty
// document through its IVsPersistDocData first; the properties the program asks for are kept here.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeStandIn
{
  public class StandInWindowFrame : IVsWindowFrame
  {
    private readonly Form myForm = new Form();
    private readonly Dictionary<int, object> myProperties = new Dictionary<int, object>();
    private readonly Dictionary<int, Guid> myGuidProperties = new Dictionary<int, Guid>();

    public StandInWindowFrame(string caption, object docView, object docData, Guid persistenceSlot)
    {
      myProperties[(int) __VSFPROPID.VSFPROPID_Caption] = caption;
      myProperties[(int) __VSFPROPID.VSFPROPID_OwnerCaption] = caption;
      myProperties[(int) __VSFPROPID.VSFPROPID_DocView] = docView;
      myProperties[(int) __VSFPROPID.VSFPROPID_DocData] = docData;
      myProperties[(int) __VSFPROPID2.VSFPROPID_ParentHwnd] = myForm.Handle.ToInt64();
      myGuidProperties[(int) __VSFPROPID.VSFPROPID_GuidPersistenceSlot] = persistenceSlot;
      myForm.Text = caption;
    }

    public string Caption => (string) myProperties[(int) __VSFPROPID.VSFPROPID_OwnerCaption];

    public object DocView => myProperties[(int) __VSFPROPID.VSFPROPID_DocView];

    public Form Form => myForm;

    public bool IsClosed { get; private set; }

    public int Show()
    {
      if (IsClosed)
        return VSConstants.E_UNEXPECTED;
      if ((DocView as WindowPane)?.Window is Control window && window.Parent != myForm)
      {
        window.Dock = DockStyle.Fill;
        myForm.Controls.Add(window);
      }
      myForm.Show();
      return VSConstants.S_OK;
    }

    public int CloseFrame(uint grfSaveOptions)
    {
      if (IsClosed)
        return VSConstants.S_OK;
      IsClosed = true;
      if (myProperties[(int) __VSFPROPID.VSFPROPID_DocData] is IVsPersistDocData docData)
      {
        // Only FRAMECLOSE_SaveIfDirty saves here; FRAMECLOSE_PromptSave neither prompts nor saves
        // in this stub, unlike the IDE, which asks the user first.
        if ((grfSaveOptions & (uint) __FRAMECLOSE.FRAMECLOSE_SaveIfDirty) != 0 && ErrorHandler.Succeeded(docData.IsDocDataDirty(out var dirty)) && dirty != 0)
          ErrorHandler.ThrowOnFailure(docData.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out _, out _));
        docData.Close();
      }
      myForm.Close();
      return VSConstants.S_OK;
    }

    public int GetProperty(int propid, out object pvar)
    {
      return myProperties.TryGetValue(propid, out pvar) ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
    }

    public int SetProperty(int propid, object var)
    {
      myProperties[propid] = var;
      if (propid == (int) __VSFPROPID.VSFPROPID_OwnerCaption)
        myForm.Text = (string) var;
      return VSConstants.S_OK;
    }

    public int GetGuidProperty(int propid, out Guid pguid)
    {
      return myGuidProperties.TryGetValue(propid, out pguid) ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
    }

    public int SetGuidProperty(int propid, ref Guid rguid)
    {
      myGuidProperties[propid] = rguid;
      return VSConstants.S_OK;
    }

    public int Hide() { myForm.Hide(); return VSConstants.S_OK; }
    public int IsVisible() => myForm.Visible ? VSConstants.S_OK : VSConstants.S_FALSE;
    public int ShowNoActivate() => Show();
    /// <summary>
    /// Positioning is not done in this stub: both calls answer E_NOTIMPL, where the IDE moves and
    /// reports the frame.
    /// </summary>
    public int SetFramePos(VSSETFRAMEPOS dwSFP, ref Guid rguidRelativeTo, int x, int y, int cx, int cy) => VSConstants.E_NOTIMPL;
    public int GetFramePos(VSSETFRAMEPOS[] pdwSFP, out Guid pguidRelativeTo, out int px, out int py, out int pcx, out int pcy) { pguidRelativeTo = Guid.Empty; px = py = pcx = pcy = 0; return VSConstants.E_NOTIMPL; }
    /// <summary>
    /// Always E_NOINTERFACE in this stub, unlike the IDE, which hands out the view's interface.
    /// </summary>
    public int QueryViewInterface(ref Guid riid, out IntPtr ppv) { ppv = IntPtr.Zero; return VSConstants.E_NOINTERFACE; }
    public int IsOnScreen(out int pfOnScreen) { pfOnScreen = myForm.Visible ? 1 : 0; return VSConstants.S_OK; }
  }
}
