using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.Interop.WinApi.Functions
{
  /// <summary>The property sheet page callback.</summary>
  [UnmanagedFunctionPointer(CallingConvention.Winapi)]
  public unsafe delegate uint LPFNPSPCALLBACK(void* hwnd, uint uMsg, PROPSHEETPAGE* ppsp);
}
