using System.Runtime.InteropServices;

namespace JetBrains.VsIntegration.Util.EditorFactory
{
  /// <summary>The editor under which the program's own views open as document tabs; its type GUID names it.</summary>
  [Guid("9A3546A7-D5B9-4B43-8E58-2ABEF6A715A4")]
  public class VsPersistableViewEditorFactory
  {
  }
}
