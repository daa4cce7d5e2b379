/*
 * Launches processes under the Visual Studio debugger and forwards debug-event subscriptions to
 * it. The three debugger interfaces are views of the same shell debugger service, fetched lazily
 * on first use. The event calls go through the threading dispatcher, while LaunchDebugTarget
 * asserts it is already on the main thread. Both launch paths copy managed data into unmanaged
 * memory in the layout the debugger expects and call the launch method. A COMException becomes an
 * InvalidOperationException carrying the shell's error text when that text can be read, and the
 * unmanaged memory is released in a finally block.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.Application.Threading;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.SinceVs10.Shell.Features.Debugger;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Shell;
using JetBrains.VsIntegration.Shell.EnvDte;
using JetBrains.VsIntegration.Shell.Features.Debugger;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio.Shell.Interop;
namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Debugger
{
  [ShellComponent(Instantiation.DemandAnyThreadUnsafe)]
  public class DebuggerHostServerJustVs17 : DebuggerHostServerSinceVs10
  {
  	/// <summary>
  	/// Lazy, so the debugger service is not queried until a call first needs it; a value can be
  	/// null when the interface isn't available, which IsDebuggerAvailable checks for the second and
  	/// third.
  	/// </summary>
  	private readonly Lazy<IVsDebugger> myVsDebugger;
  	private readonly Lazy<IVsDebugger2> myVsDebugger2;
  	private readonly Lazy<IVsDebugger3> myVsDebugger3;
  	private readonly IVsUIShell myVsUiShell;
  	public DebuggerHostServerJustVs17(Lifetime lifetime, RawVsServiceProvider rawVsServiceProvider, IEnvDteWrapper envDte, IThreading threading, ILogger logger)
  		: base(lifetime, rawVsServiceProvider, envDte, threading, logger)
  	{
  		myVsDebugger = rawVsServiceProvider.TryGetServiceLazy<SVsShellDebugger, IVsDebugger>();
  		myVsDebugger2 = rawVsServiceProvider.TryGetServiceLazy<SVsShellDebugger, IVsDebugger2>();
  		myVsDebugger3 = rawVsServiceProvider.TryGetServiceLazy<SVsShellDebugger, IVsDebugger3>();
  		// Fetched eagerly, unlike the debugger interfaces; it is used only to read error text
  		// after a failed launch.
  		myVsUiShell = rawVsServiceProvider.TryGetService<SVsUIShell, IVsUIShell>();
  	}
  	public override void AdviseDebugEventCallback(object punkDebuggerEvents) =>
  		myThreading.Dispatcher.Invoke("AdviseDebugEventCallback", () => myVsDebugger.Value.AdviseDebugEventCallback(punkDebuggerEvents));
  	public override void UnadviseDebugEventCallback(object punkDebuggerEvents) =>
  		myThreading.Dispatcher.Invoke("UnadviseDebugEventCallback", () => myVsDebugger.Value.UnadviseDebugEventCallback(punkDebuggerEvents));
  	/// <summary>
  	/// Only the two interfaces called by the launch paths are checked here.
  	/// </summary>
  	public override bool IsDebuggerAvailable() => myVsDebugger2.Value != null && myVsDebugger3.Value != null;
  	protected override unsafe void DebugProcessStartInfo(ProcessStartInfo startInfo, DebugFlags flags)
  	{
  		// cbSize carries the marshalled size of the structure, which the debugger reads first, and
  		// it also sizes the pinned buffer below.
  		var info = new VsDebugTargetInfo2 {cbSize = (uint) Marshal.SizeOf<VsDebugTargetInfo2>()};
  		// Only the engine bits of flags are compared: when they equal DebugNativeQuery the
  		// combined native and managed engine is chosen, and any other value picks the managed-only
  		// engine.
  		bool isNative = (flags & DebugFlags.DebugEngineMask) == DebugFlags.DebugNativeQuery;
  		// The start info names no running process, so the process is always created.
  		info.dlo = (uint) DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
  		info.guidLaunchDebugEngine = isNative ? VsConstants.CLSID_ComPlusNativeDebugEngine : VsConstants.CLSID_ComPlusOnlyDebugEngine;
  		info.bstrExe = startInfo.FileName;
  		info.bstrCurDir = startInfo.WorkingDirectory;
  		info.bstrArg = startInfo.Arguments;
  		// Launch without prompts, stop debugging when the process ends, and wait until the attach
  		// completes before returning.
  		info.LaunchFlags = (uint) (__VSDBGLAUNCHFLAGS.DBGLAUNCH_Silent | __VSDBGLAUNCHFLAGS.DBGLAUNCH_StopDebuggingOnEnd | __VSDBGLAUNCHFLAGS.DBGLAUNCH_WaitForAttachComplete);
  		info.bstrEnv = null;
  		info.hStdError = IntPtr.Zero;
  		info.hStdInput = IntPtr.Zero;
  		info.hStdOutput = IntPtr.Zero;
  		info.fSendToOutputWindow = false;
  		info.dwDebugEngineCount = 0;
  		info.pDebugEngines = IntPtr.Zero;
  		info.bstrOptions = null;
  
  		// A managed byte array pinned by fixed gives the structure a stable address for the native
  		// call, with no separate native allocation to free.
  		var buffer = new byte[info.cbSize];
  		fixed (byte* pBuffer = buffer)
  		{
  			try
  			{
  				// false because the buffer is new and holds no earlier structure whose strings
  				// would need releasing first.
  				Marshal.StructureToPtr(info, (IntPtr) pBuffer, false);
  				int hr = myVsDebugger2.Value.LaunchDebugTargets2(1, (IntPtr) pBuffer);
  				HResultHelpers.ThrowExceptionIfFailed(hr, "Failed to start debugger.");
  			}
  			catch (COMException ex)
  			{
  				// When the shell has error text for the failure, it goes into a new exception that
  				// wraps the COM one; otherwise the original exception is rethrown unchanged.
  				int hr = myVsUiShell.GetErrorInfo(out string errorText);
  				if (HResultHelpers.SUCCEEDED(hr))
  				{
  					throw new InvalidOperationException("Failed to start debugger. " + errorText, ex);
  				}
  
  				throw;
  			}
  			finally
  			{
  				// Releases the BSTRs that StructureToPtr allocated for the string fields; this
  				// runs on success and failure alike, while the buffer is still pinned.
  				Marshal.DestroyStructure((IntPtr) pBuffer, typeof(VsDebugTargetInfo2));
  			}
  		}
  	}
  	public override uint LaunchDebugTarget(VsDebugTarget target)
  	{
  		// Returns 0 rather than a process id when the needed debugger interfaces are missing.
  		if (!IsDebuggerAvailable())
  			return 0;
  
  		myThreading.AssertMainThread();
  		// One entry, matching the single target passed to LaunchDebugTargets3; its process id
  		// becomes the method's result.
  		var processInfo = new VsDebugTargetProcessInfo[1];
  		// Both pointers start at zero so the finally block frees only what was actually allocated.
  		IntPtr pStartupInfo = IntPtr.Zero;
  		IntPtr pDebugEngines = IntPtr.Zero;
  		try
  		{
  			if (target.StartupInfo.HasValue)
  			{
  				var startupInfo = new VsDebugStartupInfo
  				{
  					flags = (uint) target.StartupInfo.Value.Flags,
  					dwCreationFlags = (uint) target.StartupInfo.Value.dwCreationFlags,
  					wShowWindow = (ushort) target.StartupInfo.Value.wShowWindow,
  					hStdInput = (IntPtr) target.StartupInfo.Value.hStdInput,
  					hStdOutput = (IntPtr) target.StartupInfo.Value.hStdOutput,
  					hStdError = (IntPtr) target.StartupInfo.Value.hStdError,
  				};
  	
  				// Startup info is copied to task memory only when the target supplies it;
  				// otherwise pStartupInfo stays zero in the structure.
  				pStartupInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(startupInfo));
  				Marshal.StructureToPtr(startupInfo, pStartupInfo, false);
  			}
  			int size = target.guidDebugEngines.Length;
  			if (size > 0)
  			{
  				// The engine GUIDs are laid out back to back: with two engines and a 16-byte Guid,
  				// 32 bytes are allocated and the second GUID is written at offset 16.
  				pDebugEngines = Marshal.AllocCoTaskMem(size * Marshal.SizeOf(typeof(Guid)));
  				for (int i = 0; i < size; i++)
  				{
  					IntPtr curLoc = pDebugEngines + i * Marshal.SizeOf(typeof(Guid));
  					Marshal.StructureToPtr(target.guidDebugEngines[i], curLoc, false);
  				}
  			}
  	
  			// dwDebugEngineCount is the same size used to fill the GUID block, so the debugger
  			// reads exactly the entries written above.
  			var debugTargetInfo = new VsDebugTargetInfo3(){
  				dlo =                    (uint) target.Operation,
  				LaunchFlags =            (uint) target.LaunchFlags,
  				bstrRemoteMachine =      target.bstrRemoteMachine,
  				bstrExe =                target.bstrExe,
  				bstrArg =                target.bstrArg,
  				bstrCurDir =             target.bstrCurDir,
  				bstrEnv =                target.bstrEnv,
  				dwProcessId =            target.dwProcessId,
  				pStartupInfo =           pStartupInfo,
  				guidLaunchDebugEngine =  target.guidLaunchDebugEngine,
  				dwDebugEngineCount =     (uint) size,
  				pDebugEngines =          pDebugEngines,
  				guidPortSupplier =       target.guidPortSupplier,
  				bstrPortName =           target.bstrPortName,
  				bstrOptions =            target.bstrOptions,
  				fSendToOutputWindow =    target.fSendToOutputWindow,
  				pUnknown =               target.pUnknown,
  				guidProcessLanguage =    target.guidProcessLanguage
  			};
  
  			// A failed HRESULT is turned into an exception here, so the process id is read only
  			// after a successful launch.
  			HResultHelpers.ThrowExceptionIfFailed(myVsDebugger3.Value.LaunchDebugTargets3(1, new[] {debugTargetInfo}, processInfo), "Failed to start debugger.");
  		}
  		catch (COMException ex)
  		{
  			int hr = myVsUiShell.GetErrorInfo(out string errorText);
  			if (HResultHelpers.SUCCEEDED(hr))
  			{
  				throw new InvalidOperationException("Failed to start debugger. " + errorText, ex);
  			}
  			throw;
  		}
  		finally
  		{
  			unsafe
  			{
  				if (pStartupInfo != IntPtr.Zero)
  				{
  					// DestroyStructure runs before FreeCoTaskMem so memory referenced by the
  					// structure's fields is released before the block that holds it.
  					Marshal.DestroyStructure(pStartupInfo, typeof(VsDebugStartupInfo));
  					Marshal.FreeCoTaskMem(pStartupInfo);
  				}
  	
  				if (pDebugEngines != IntPtr.Zero)
  					Marshal.FreeCoTaskMem(pDebugEngines);
  			}
  		}
  		return processInfo[0].dwProcessId;
  	}
  }
}
