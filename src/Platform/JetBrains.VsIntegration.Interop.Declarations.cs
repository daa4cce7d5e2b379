/*
 * Re-exposes IDE constants under the program's own names. The GUIDs are copied from VSConstants
 * when the type is initialised, and each enum member takes its value from the matching interop
 * enum, so casting one back to int or uint gives the IDE's own number.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Interop.Declarations
{
  public static class VsConstants
  {
    public static readonly Guid LOGVIEWID_Primary = VSConstants.LOGVIEWID_Primary;

    /// <summary>The debug engine for managed and native code together.</summary>
    public static readonly Guid CLSID_ComPlusNativeDebugEngine = VSConstants.DebugEnginesGuids.ManagedAndNative;

    /// <summary>The debug engine for managed code only.</summary>
    public static readonly Guid CLSID_ComPlusOnlyDebugEngine = VSConstants.DebugEnginesGuids.ManagedOnly_guid;
  }

  public static class VsKnownCommands
  {
    public static readonly Guid VsStd97CmdGuid = VSConstants.GUID_VSStandardCommandSet97;

    public enum VSStd97CmdID
    {
      SaveProjectItem = VSConstants.VSStd97CmdID.SaveProjectItem,
      SaveProjectItemAs = VSConstants.VSStd97CmdID.SaveProjectItemAs,
    }
  }

  public static class VsShell
  {
    /// <summary>
    /// Based on uint because CloseFrame takes its options as a uint.
    /// </summary>
    public enum FRAMECLOSE : uint
    {
      FRAMECLOSE_SaveIfDirty = __FRAMECLOSE.FRAMECLOSE_SaveIfDirty,
    }

    public enum VSFPROPID
    {
      VSFPROPID_OwnerCaption = __VSFPROPID.VSFPROPID_OwnerCaption,
    }
  }
}
