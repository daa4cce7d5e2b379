/*
 * Managed layout of the property sheet page structure, laid out sequentially so the fields keep
 * their native order; the page callback receives it by pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  /// <summary>The property sheet page as the callback receives it.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct PROPSHEETPAGE
  {
    public uint dwSize;
    public uint dwFlags;
    public IntPtr hInstance;
    public IntPtr pszTemplate;
    public IntPtr hIcon;
    public IntPtr pszTitle;
    public IntPtr pfnDlgProc;
    public IntPtr lParam;
    public IntPtr pfnCallback;
    public IntPtr pcRefParent;
  }
}
