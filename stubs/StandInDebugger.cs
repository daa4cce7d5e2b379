// Stand-in for the IDE's debugger service (SVsShellDebugger): launching a target starts its
// executable for real, with its arguments and folder, and answers the process id; a launch that
// fails leaves its message for the UI shell's GetErrorInfo. It keeps what it was handed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IdeStandIn
{
  public class StandInDebugger
  {
    private readonly StandInIde myIde;

    private StandInDebugger(StandInIde ide)
    {
      myIde = ide;
    }

    /// <summary>The debug event callbacks advised and not unadvised.</summary>
    public List<object> Callbacks { get; } = new List<object>();

    /// <summary>The processes started, in order.</summary>
    public List<Process> Processes { get; } = new List<Process>();

    public Guid LastEngine { get; private set; }

    public Guid[] LastEngines { get; private set; } = new Guid[0];

    public VsDebugStartupInfo? LastStartupInfo { get; private set; }

    /// <summary>Registers a debugger that is each of the interfaces (IVsDebugger, IVsDebugger2, IVsDebugger3).</summary>
    public static StandInDebugger Register(StandInIde ide, params Type[] interfaces)
    {
      var debugger = new StandInDebugger(ide);
      ide.Register(typeof(SVsShellDebugger).GUID, ComStandIn.Create(interfaces, new Dictionary<string, Func<object[], object>>
      {
        ["AdviseDebugEventCallback"] = args => { debugger.Callbacks.Add(args[0]); return VSConstants.S_OK; },
        ["UnadviseDebugEventCallback"] = args => debugger.Callbacks.Remove(args[0]) ? VSConstants.S_OK : VSConstants.E_INVALIDARG,
        // LaunchDebugTargets2(count, targets)
        ["LaunchDebugTargets2"] = args =>
        {
          // Read field by field: the runtime here cannot marshal the structure's object field back.
          var info = (IntPtr) args[1];
          IntPtr At(string field) => info + (int) Marshal.OffsetOf<VsDebugTargetInfo2>(field);
          string Text(string field) => Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(At(field)));
          return debugger.Launch((uint) Marshal.ReadInt32(At("dlo")), Text("bstrExe"), Text("bstrArg"), Text("bstrCurDir"), Marshal.PtrToStructure<Guid>(At("guidLaunchDebugEngine")),
            (uint) Marshal.ReadInt32(At("dwDebugEngineCount")), Marshal.ReadIntPtr(At("pDebugEngines")), IntPtr.Zero, out _);
        },
        // LaunchDebugTargets3(count, targets, results)
        ["LaunchDebugTargets3"] = args =>
        {
          var info = ((VsDebugTargetInfo3[]) args[1])[0];
          var hr = debugger.Launch(info.dlo, info.bstrExe, info.bstrArg, info.bstrCurDir, info.guidLaunchDebugEngine, info.dwDebugEngineCount, info.pDebugEngines, info.pStartupInfo, out var processId);
          ((VsDebugTargetProcessInfo[]) args[2])[0].dwProcessId = processId;
          return hr;
        },
      }));
      return debugger;
    }

    private int Launch(uint operation, string exe, string arguments, string folder, Guid engine, uint engineCount, IntPtr engines, IntPtr startupInfo, out uint processId)
    {
      processId = 0;
      LastEngine = engine;
      LastEngines = new Guid[engineCount];
      for (var i = 0; i < engineCount; i++)
        LastEngines[i] = Marshal.PtrToStructure<Guid>(engines + i * Marshal.SizeOf<Guid>());
      LastStartupInfo = startupInfo == IntPtr.Zero ? (VsDebugStartupInfo?) null : Marshal.PtrToStructure<VsDebugStartupInfo>(startupInfo);
      if (operation != (uint) DEBUG_LAUNCH_OPERATION.DLO_CreateProcess)
      {
        myIde.ErrorInfo = "The stand-in debugger only starts processes.";
        return VSConstants.E_NOTIMPL;
      }
      try
      {
        var startInfo = new ProcessStartInfo(exe, arguments ?? "") {UseShellExecute = false, WorkingDirectory = folder ?? ""};
        var process = Process.Start(startInfo);
        Processes.Add(process);
        processId = (uint) process.Id;
        return VSConstants.S_OK;
      }
      catch (Exception exception)
      {
        myIde.ErrorInfo = "Could not start " + exe + ": " + exception.Message;
        return VSConstants.E_FAIL;
      }
    }
  }
}
