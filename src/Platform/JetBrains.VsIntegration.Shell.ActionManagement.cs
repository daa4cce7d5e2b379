using System;
using Microsoft.VisualStudio;

namespace JetBrains.VsIntegration.Shell.ActionManagement
{
  /// <summary>A command scope of the IDE: its commands and shortcuts are active where its GUID is the command UI.</summary>
  public sealed class VsCommandScope
  {
    private VsCommandScope(Guid guid)
    {
      Guid = guid;
    }

    public static VsCommandScope TextEditor { get; } = new VsCommandScope(VSConstants.GUID_TextEditorFactory);

    public Guid Guid { get; }
  }
}
