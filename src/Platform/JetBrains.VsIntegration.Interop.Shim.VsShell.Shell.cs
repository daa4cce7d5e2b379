/*
 * Wraps the IDE's window frame in a struct that may hold none, so callers can test IsNull instead
 * of checking casts. Every call except TryGetWindowObjectKind goes straight to the frame and turns
 * a failed HRESULT into an exception, so those calls need a non-null frame.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Declarations = JetBrains.VsIntegration.Interop.Declarations;

namespace JetBrains.VsIntegration.Interop.Shim.VsShell.Shell
{
  /// <summary>The IDE's window frame, or none.</summary>
  public readonly struct IVsWindowFrame
  {
    private IVsWindowFrame(Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame frame)
    {
      Frame = frame;
    }

    public Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame Frame { get; }

    public bool IsNull => Frame == null;

    public bool IsNotNull => Frame != null;

    /// <summary>
    /// An object that is not a frame, or null, gives a wrapper whose IsNull is true.
    /// </summary>
    public static IVsWindowFrame FromObject(object frame) => new IVsWindowFrame(frame as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame);

    public void Show() => ErrorHandler.ThrowOnFailure(Frame.Show());

    public int CloseFrame(Declarations.VsShell.FRAMECLOSE options) => ErrorHandler.ThrowOnFailure(Frame.CloseFrame((uint) options));

    public T GetProperty<T>(Declarations.VsShell.VSFPROPID property)
    {
      ErrorHandler.ThrowOnFailure(Frame.GetProperty((int) property, out var value));
      // The value is cast as is, so T must match the property's actual type.
      return (T) value;
    }

    public void SetProperty<T>(Declarations.VsShell.VSFPROPID property, T value) => ErrorHandler.ThrowOnFailure(Frame.SetProperty((int) property, value));

    /// <summary>The GUID of the window's kind (its persistence slot), or null.</summary>
    public Guid? TryGetWindowObjectKind()
    {
      // Returns null rather than throwing when there is no frame or the call fails.
      if (IsNull || ErrorHandler.Failed(Frame.GetGuidProperty((int) __VSFPROPID.VSFPROPID_GuidPersistenceSlot, out var kind)))
        return null;
      return kind;
    }
  }
}
