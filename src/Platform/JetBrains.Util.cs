/*
 * Defines the logger contract and the extensions that logging goes through. Each level helper
 * formats its message and passes a level name to ILogger.Log. The Catch helpers run code and turn
 * an exception into a log entry and a default result. The remaining helpers quote values, filter
 * sequences, cache dictionary values under a lock and convert bools, ints and GUID text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util
{
  /// <summary>Writes the program's messages somewhere.</summary>
  public interface ILogger
  {
    bool IsTraceEnabled();

    void Log(string level, string message, Exception exception = null);
  }

  public static class LoggerEx
  {
    public static void Trace(this ILogger logger, string format, params object[] args)
    {
      // Only Trace asks the logger first, so its message is not formatted when tracing is off; the
      // other levels always log.
      if (logger.IsTraceEnabled())
        logger.Log("TRACE", Format(format, args));
    }

    public static void Verbose(this ILogger logger, string format, params object[] args) => logger.Log("VERBOSE", Format(format, args));

    public static void Info(this ILogger logger, string format, params object[] args) => logger.Log("INFO", Format(format, args));

    public static void Warn(this ILogger logger, string format, params object[] args) => logger.Log("WARN", Format(format, args));

    public static void Error(this ILogger logger, string format, params object[] args) => logger.Log("ERROR", Format(format, args));

    /// <summary>
    /// Without a message, the exception's own Message becomes the text.
    /// </summary>
    public static void Error(this ILogger logger, Exception exception, string message = null) => logger.Log("ERROR", message ?? exception.Message, exception);

    /// <summary>Runs the function; an exception is logged as an error and the default is returned.</summary>
    public static T Catch<T>(this ILogger logger, Func<T> function)
    {
      try
      {
        return function();
      }
      catch (Exception exception)
      {
        logger.Error(exception);
        return default(T);
      }
    }

    /// <summary>
    /// Wraps the action as a function returning 0 so that the generic Catch does the logging.
    /// </summary>
    public static void Catch(this ILogger logger, Action action) => logger.Catch(() => { action(); return 0; });

    /// <summary>Runs the function; an exception is logged as verbose only and the default is returned.</summary>
    public static T CatchSilent<T>(this ILogger logger, Func<T> function, T defaultValue = default(T))
    {
      try
      {
        return function();
      }
      catch (Exception exception)
      {
        logger.Log("VERBOSE", exception.Message, exception);
        return defaultValue;
      }
    }

    /// <summary>
    /// With no arguments the format is passed through as is, so braces in a plain message such as
    /// "{x}" are not parsed and cannot throw.
    /// </summary>
    private static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);
  }

  public static class GeneralUtil
  {
    /// <summary>Quotes the text of the value when it contains blanks; null becomes "null".</summary>
    public static string QuoteIfNeeded(object value)
    {
      if (value == null)
        return "null";
      var text = value.ToString();
      // Empty text is quoted too and becomes a pair of quotes; "a b" is quoted, while "ab" stays
      // bare.
      return text.Length == 0 || text.Any(char.IsWhiteSpace) ? "\"" + text + "\"" : text;
    }
  }

  public static class CollectionUtil
  {
    /// <summary>The items of the given type; a null sequence is empty.</summary>
    public static IEnumerable<T> SafeOfType<T>(this IEnumerable items) => items?.OfType<T>() ?? Enumerable.Empty<T>();

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
    {
      // The dictionary itself is the lock, so create runs under it at most once per missing key
      // among callers of this method; if create throws, nothing is stored.
      lock (dictionary)
      {
        if (!dictionary.TryGetValue(key, out var value))
          dictionary[key] = value = create();
        return value;
      }
    }
  }

  public static class ConvertEx
  {
    public static int ToInt(this bool value) => value ? 1 : 0;

    public static bool ToBool(this int value) => value != 0;

    public static string ToUpperCurlyString(this Guid guid) => guid.ToString("B").ToUpperInvariant();
  }
}
