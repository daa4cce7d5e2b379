/*
 * Win32 and COM helpers. HResults mirrors the shell's HRESULT constants, and AssertSucceeded and
 * ThrowExceptionIfFailed turn a failing HRESULT into a COMException carrying that code. User32Dll
 * declares three user32 calls for focus, window nesting and key state.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.Interop.WinApi
{
  public enum HResults
  {
    S_OK = VSConstants.S_OK,
    E_FAIL = VSConstants.E_FAIL,
    E_NOTIMPL = VSConstants.E_NOTIMPL,
    E_UNEXPECTED = VSConstants.E_UNEXPECTED,
    E_INVALIDARG = VSConstants.E_INVALIDARG,
  }

  public static class HResultsEx
  {
    /// <summary>A failing result throws with the message.</summary>
    public static void AssertSucceeded(int hr, string message)
    {
      // Only negative codes count as failure, so S_FALSE (1) passes as well as S_OK.
      if (ErrorHandler.Failed(hr))
        throw new COMException(message, hr);
    }
  }

  public static class HResultHelpers
  {
    public static bool SUCCEEDED(int hr) => ErrorHandler.Succeeded(hr);

    public static void ThrowExceptionIfFailed(int hr, string message) => HResultsEx.AssertSucceeded(hr, message);
  }

  public enum _DpiAwarenessContext : uint
  {
    DPI_AWARENESS_CONTEXT_SYSTEM_AWARE = __VSDPIMODE.VSDM_System,
  }

  public static class VirtualCodes
  {
    public const int Control = 0x11;
  }

  /// <summary>Windows' user32.dll; these calls work on Windows only.</summary>
  public static unsafe class User32Dll
  {
    public const int WM_KEYDOWN = 0x0100;

    [DllImport("user32.dll")]
    public static extern void* GetFocus();

    [DllImport("user32.dll")]
    public static extern int IsChild(void* hWndParent, void* hWnd);

    /// <summary>
    /// The high bit of the result marks a key that is down, so a negative value for
    /// VirtualCodes.Control means Ctrl is held.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetKeyState(int nVirtKey);
  }
}
