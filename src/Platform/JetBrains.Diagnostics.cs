/*
 * NotNull passes a non-null value through or throws InvalidOperationException with the message,
 * and Verbose writes a message and exception to the logger at the VERBOSE level.
 */
using System;
using JetBrains.Util;

namespace JetBrains.Diagnostics
{
  public static class Assertion
  {
    /// <summary>The value itself; null fails with the message.</summary>
    public static T NotNull<T>(this T value, string message) where T : class
    {
      if (value == null)
        throw new InvalidOperationException(message);
      return value;
    }
  }

  public static class LogEx
  {
    public static void Verbose(ILogger logger, Exception exception, string message) => logger.Log("VERBOSE", message, exception);
  }
}
