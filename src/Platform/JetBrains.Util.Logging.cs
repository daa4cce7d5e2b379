/*
 * Gives the program one static logger whose Catch helpers forward to the ILogger extensions, so a
 * failing call is logged instead of thrown. Each entry goes to standard error as the level, the
 * message and, when there is one, the exception on the following line.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Util.Logging
{
  /// <summary>The program's logger: writes to standard error.</summary>
  public static class Logger
  {
    public static ILogger Interface { get; } = new StandardErrorLogger();

    public static void Catch(Action action) => Interface.Catch(action);

    public static T Catch<T>(Func<T> function) => Interface.Catch(function);

    public static T CatchSilent<T>(Func<T> function, T defaultValue = default(T)) => Interface.CatchSilent(function, defaultValue);

    private class StandardErrorLogger : ILogger
    {
      public bool IsTraceEnabled() => Environment.GetEnvironmentVariable("JET_TRACE") == "1";

      public void Log(string level, string message, Exception exception = null)
      {
        Console.Error.WriteLine("{0} {1}{2}", level, message, exception == null ? "" : Environment.NewLine + exception);
      }
    }
  }
}
