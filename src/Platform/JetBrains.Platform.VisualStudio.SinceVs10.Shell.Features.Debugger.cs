/*
 * Base for starting processes under the IDE's debugger. Subclasses supply availability, launching
 * and event callbacks. DebugProcess logs the start and moves DebugProcessStartInfo onto the main
 * thread through the threading's dispatcher. The constructor keeps only the threading and the
 * logger.
 */
using System.Diagnostics;
using JetBrains.Application.Threading;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.VsIntegration.Util;
using JetBrains.VsIntegration.Shell.EnvDte;
using JetBrains.VsIntegration.Shell.Features.Debugger;

namespace JetBrains.Platform.VisualStudio.SinceVs10.Shell.Features.Debugger
{
  /// <summary>Starts processes under the IDE's debugger.</summary>
  public abstract class DebuggerHostServerSinceVs10
  {
    protected readonly IThreading myThreading;
    private readonly ILogger myLogger;

    protected DebuggerHostServerSinceVs10(Lifetime lifetime, RawVsServiceProvider rawVsServiceProvider, IEnvDteWrapper envDte, IThreading threading, ILogger logger)
    {
      myThreading = threading;
      myLogger = logger;
    }

    public abstract void AdviseDebugEventCallback(object punkDebuggerEvents);

    public abstract void UnadviseDebugEventCallback(object punkDebuggerEvents);

    public abstract bool IsDebuggerAvailable();

    public abstract uint LaunchDebugTarget(VsDebugTarget target);

    /// <summary>Starts the process under the debugger, on the main thread.</summary>
    public void DebugProcess(ProcessStartInfo startInfo, DebugFlags flags)
    {
      myLogger.Verbose("Starting {0} under the debugger.", startInfo.FileName);
      // Invoke runs the work directly on the dispatcher's thread and otherwise sends it through
      // its synchronization context, throwing when there is none; since it waits, DebugProcess
      // returns only after the subclass is done.
      myThreading.Dispatcher.Invoke("DebugProcess", () => DebugProcessStartInfo(startInfo, flags));
    }

    protected abstract void DebugProcessStartInfo(ProcessStartInfo startInfo, DebugFlags flags);
  }
}
