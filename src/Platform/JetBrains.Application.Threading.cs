using System;
using System.Threading;

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    JetDispatcher Dispatcher { get; }
  }

  /// <summary>Runs work on the thread that created it.</summary>
  public sealed class JetDispatcher
  {
    private readonly Thread myThread = Thread.CurrentThread;
    private readonly SynchronizationContext myContext = SynchronizationContext.Current;

    public bool CheckAccess() => Thread.CurrentThread == myThread;

    /// <summary>Runs the action on the dispatcher's thread and waits for it.</summary>
    public void Invoke(string name, Action action)
    {
      if (CheckAccess())
        action();
      else if (myContext != null)
        myContext.Send(_ => action(), null);
      else
        throw new InvalidOperationException(name + " must run on the main thread, which has no synchronization context.");
    }
  }

  /// <summary>The threading of the thread that creates it, which becomes the main thread.</summary>
  public class MainThreadThreading : IThreading
  {
    public JetDispatcher Dispatcher { get; } = new JetDispatcher();
  }

  public static class IThreadingEx
  {
    public static void AssertMainThread(this IThreading threading)
    {
      if (!threading.Dispatcher.CheckAccess())
        throw new InvalidOperationException("This must run on the main thread.");
    }
  }
}
