using System;

namespace JetBrains.VsIntegration.Shell.Features.Debugger
{
  [Flags]
  public enum DebugFlags
  {
    None = 0,
    /// <summary>Debug native code (with managed code).</summary>
    DebugNativeQuery = 0x1,
    /// <summary>The bits that choose the debug engine.</summary>
    DebugEngineMask = 0xF,
    /// <summary>The target belongs to the current solution.</summary>
    DebugTargetCurrentSolution = 0x10,
  }

  /// <summary>What to start, or attach to, under the debugger.</summary>
  public class VsDebugTarget
  {
    public uint Operation;
    public uint LaunchFlags;
    public string bstrRemoteMachine;
    public string bstrExe;
    public string bstrArg;
    public string bstrCurDir;
    public string bstrEnv;
    public uint dwProcessId;
    public StartupInfoData? StartupInfo;
    public Guid guidLaunchDebugEngine;
    public Guid[] guidDebugEngines = new Guid[0];
    public Guid guidPortSupplier;
    public string bstrPortName;
    public string bstrOptions;
    public bool fSendToOutputWindow;
    public object pUnknown;
    public Guid guidProcessLanguage;

    public struct StartupInfoData
    {
      public uint Flags;
      public uint dwCreationFlags;
      public ushort wShowWindow;
      public IntPtr hStdInput;
      public IntPtr hStdOutput;
      public IntPtr hStdError;
    }
  }
}
