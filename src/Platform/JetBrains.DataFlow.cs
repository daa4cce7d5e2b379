/*
 * Observable values and signals. Property<T> and SimpleSignal keep handler lists that subscribers
 * join for a Lifetime through Bracket, which adds the handler at once and removes it when that
 * lifetime ends. A property stores a new value first and then hands it to each handler, while an
 * equal value notifies nobody. ListEvents is a Collection whose inserts and removals can be logged
 * instead of thrown, and which can be cleared when its lifetime ends. DataFlowEx builds per-value
 * lifetimes and trace logging on top of Advise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DataFlow
{
  /// <summary>A value that tells its subscribers when it changes.</summary>
  public interface IProperty<T>
  {
    T Value { get; set; }

    void SetValue(T value);

    /// <summary>Calls the handler with each new value while the lifetime lasts.</summary>
    void Advise(Lifetime lifetime, Action<T> handler);
  }

  public class Property<T> : IProperty<T>
  {
    private readonly string myId;
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();
    private T myValue;

    public Property(string id)
    {
      myId = id;
    }

    public T Value
    {
      get => myValue;
      set
      {
        // Equality uses the default comparer, so setting true twice notifies only once; a
        // reference type without an Equals override compares by reference.
        if (EqualityComparer<T>.Default.Equals(myValue, value))
          return;
        myValue = value;
        // The handlers are copied first, so a handler that subscribes or ends a subscription while
        // it runs does not break the loop.
        foreach (var handler in myHandlers.ToArray())
          handler(value);
      }
    }

    public void SetValue(T value) => Value = value;

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      // Bracket throws if the lifetime has already ended; on Lifetime.Eternal the removal is never
      // registered, so the handler stays for good.
      lifetime.Bracket(() => myHandlers.Add(handler), () => myHandlers.Remove(handler));
    }

    public override string ToString() => myId + " = " + myValue;
  }

  /// <summary>An event without a value.</summary>
  public class SimpleSignal
  {
    private readonly string myId;
    private readonly List<Action> myHandlers = new List<Action>();

    public SimpleSignal(string id)
    {
      myId = id;
    }

    public void Fire()
    {
      foreach (var handler in myHandlers.ToArray())
        handler();
    }

    public void Advise(Lifetime lifetime, Action handler)
    {
      lifetime.Bracket(() => myHandlers.Add(handler), () => myHandlers.Remove(handler));
    }

    public override string ToString() => myId;
  }

  /// <summary>A collection whose changes can be observed.</summary>
  public interface ICollectionEvents<T> : IReadOnlyCollection<T>
  {
  }

  public class ListEvents<T> : Collection<T>, ICollectionEvents<T>
  {
    private readonly string myId;

    public ListEvents(Lifetime lifetime, string id, IEnumerable<T> items, bool clearOnTermination)
    {
      myId = id;
      foreach (var item in items)
        Add(item);
      // Collection.Clear goes through ClearItems, not RemoveItem, so this clearing bypasses Change
      // and SuppressItemErrors.
      if (clearOnTermination)
        lifetime.OnTermination(Clear);
    }

    /// <summary>A failing change is logged instead of thrown.</summary>
    public bool SuppressItemErrors { get; set; }

    protected override void InsertItem(int index, T item) => Change(() => base.InsertItem(index, item));

    protected override void RemoveItem(int index) => Change(() => base.RemoveItem(index));

    private void Change(Action change)
    {
      if (SuppressItemErrors)
        Logger.Catch(change);
      else
        change();
    }
  }

  public static class DataFlowEx
  {
    /// <summary>
    /// Calls the handler for the current and each later non-null value, with a lifetime that ends
    /// when the value changes or the outer lifetime ends.
    /// </summary>
    public static void ForEachValue_NotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class
    {
      LifetimeDefinition current = null;
      // Trace: value A gives nested lifetime L1 and handler(L1, A); a later null ends L1 and calls
      // nothing; value B ends nothing further and starts L2 with handler(L2, B).
      void OnValue(T value)
      {
        current?.Terminate();
        current = null;
        if (value == null)
          return;
        // Each nested lifetime is also registered on the outer one, so ending the outer lifetime
        // ends the current value's lifetime too.
        current = Lifetime.Define(lifetime);
        handler(current.Lifetime, value);
      }
      property.Advise(lifetime, OnValue);
      // Advise reports only later changes, so the current value is handed over here at once.
      OnValue(property.Value);
    }

    public static void LogChanges<T>(this IProperty<T> property, Lifetime lifetime, object owner)
    {
      // The property prints through its ToString as "id = value".
      property.Advise(lifetime, value => Logger.Interface.Trace("{0}: {1} changed to {2}", owner, property, value));
    }

    public static void LogFirings(this SimpleSignal signal, Lifetime lifetime, object owner)
    {
      signal.Advise(lifetime, () => Logger.Interface.Trace("{0}: {1} fired", owner, signal));
    }
  }
}
