using System;
using System.Diagnostics;
using System.Linq;
using IdeStandIn;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Debugger;
using JetBrains.Util.Logging;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Shell.Features.Debugger;
using JetBrains.VsIntegration.Util;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace JetBrains.Platform.VisualStudio.JustVs17.Tests
{
  public class DebuggerTests
  {
    private readonly StandInIde myIde = new StandInIde().RegisterStandardServices();

    private DebuggerHostServerJustVs17 Host() => new DebuggerHostServerJustVs17(Lifetime.Eternal, new RawVsServiceProvider(myIde), null, new MainThreadThreading(), Logger.Interface);

    private static VsDebugTarget Target(string exe) => new VsDebugTarget {Operation = (uint) DEBUG_LAUNCH_OPERATION.DLO_CreateProcess, bstrExe = exe, bstrArg = "-c true"};

    [Fact]
    public void LaunchStartsTheTargetAndPassesEnginesAndStartupInfo()
    {
      var debugger = StandInDebugger.Register(myIde, typeof(IVsDebugger), typeof(IVsDebugger2), typeof(IVsDebugger3));
      var host = Host();
      var engines = new[] {Guid.NewGuid(), Guid.NewGuid()};
      var target = Target("/bin/sh");
      target.guidDebugEngines = engines;
      // Only the LaunchDebugTargets3 path passes startup data on, so seeing 0x100 and 5 in
      // LastStartupInfo shows the host launched through that interface.
      target.StartupInfo = new VsDebugTarget.StartupInfoData {Flags = 0x100, wShowWindow = 5};

      Assert.True(host.IsDebuggerAvailable());
      var processId = host.LaunchDebugTarget(target);
      Assert.Equal((uint) debugger.Processes.Single().Id, processId);
      Assert.Equal(engines, debugger.LastEngines);
      Assert.Equal(0x100u, debugger.LastStartupInfo?.flags);
      Assert.Equal((ushort) 5, debugger.LastStartupInfo?.wShowWindow);

      var callback = new object();
      host.AdviseDebugEventCallback(callback);
      Assert.Same(callback, debugger.Callbacks.Single());
      host.UnadviseDebugEventCallback(callback);
      Assert.Empty(debugger.Callbacks);
    }

    [Fact]
    public void WithoutTheLaunchInterfacesNothingStarts()
    {
      // With only IVsDebugger the proxy cannot be cast to the launch interfaces, so the host must
      // report no debugger, answer process id 0 and start nothing.
      var debugger = StandInDebugger.Register(myIde, typeof(IVsDebugger));
      var host = Host();
      Assert.False(host.IsDebuggerAvailable());
      Assert.Equal(0u, host.LaunchDebugTarget(Target("/bin/sh")));
      Assert.Empty(debugger.Processes);
    }

    [Fact]
    public void FailedLaunchRaisesTheShellsErrorText()
    {
      StandInDebugger.Register(myIde, typeof(IVsDebugger), typeof(IVsDebugger2), typeof(IVsDebugger3));
      var host = Host();
      var launch = Assert.Throws<InvalidOperationException>(() => host.LaunchDebugTarget(Target("/nonexistent/program")));
      Assert.Contains("/nonexistent/program", launch.Message);
      var start = Assert.Throws<InvalidOperationException>(() => host.DebugProcess(new ProcessStartInfo("/nonexistent/other"), DebugFlags.None));
      Assert.Contains("/nonexistent/other", start.Message);
    }

    [Fact]
    public void StartInfoRunsUnderTheEngineTheFlagsPick()
    {
      var debugger = StandInDebugger.Register(myIde, typeof(IVsDebugger), typeof(IVsDebugger2), typeof(IVsDebugger3));
      var host = Host();
      host.DebugProcess(new ProcessStartInfo("/bin/sh", "-c true"), DebugFlags.DebugNativeQuery);
      // DebugNativeQuery picks the native engine and None the managed-only one; LastEngine shows
      // the engine guid each launch carried.
      Assert.Equal(VsConstants.CLSID_ComPlusNativeDebugEngine, debugger.LastEngine);
      host.DebugProcess(new ProcessStartInfo("/bin/sh", "-c true"), DebugFlags.None);
      Assert.Equal(VsConstants.CLSID_ComPlusOnlyDebugEngine, debugger.LastEngine);
      // A target of the current solution is still created from the start info, not attached to.
      host.DebugProcess(new ProcessStartInfo("/bin/sh", "-c true"), DebugFlags.DebugTargetCurrentSolution);
      Assert.Equal(3, debugger.Processes.Count);
    }
  }
}
