using System;
using System.Collections.Generic;
using System.Threading;

namespace JetBrains.Lifetimes
{
  /// <summary>
  /// A span of time that ends once; the actions registered on it run when it ends, last first.
  /// </summary>
  public sealed class Lifetime
  {
    private readonly List<Action> myActions = new List<Action>();
    private readonly CancellationTokenSource myCancellation = new CancellationTokenSource();
    private readonly bool myIsEternal;

    internal Lifetime(bool isEternal = false)
    {
      myIsEternal = isEternal;
    }

    public static Lifetime Eternal { get; } = new Lifetime(true);

    public bool IsAlive { get; private set; } = true;

    public CancellationToken ToCancellationToken() => myCancellation.Token;

    public static LifetimeDefinition Define(Lifetime parent)
    {
      var definition = new LifetimeDefinition();
      parent.OnTermination(definition.Terminate);
      return definition;
    }

    /// <summary>Defines a nested lifetime and hands it to the action; a failing action ends it.</summary>
    public static LifetimeDefinition Define(Lifetime parent, string id, Action<LifetimeDefinition> action)
    {
      var definition = Define(parent);
      try
      {
        action(definition);
      }
      catch
      {
        definition.Terminate();
        throw;
      }
      return definition;
    }

    /// <summary>Ending either definition ends the other.</summary>
    public static Lifetime Synchronize(LifetimeDefinition first, LifetimeDefinition second)
    {
      first.Lifetime.OnTermination(second.Terminate);
      second.Lifetime.OnTermination(first.Terminate);
      return first.Lifetime;
    }

    /// <summary>Runs the action when the lifetime ends, or at once when it has ended already.</summary>
    public void OnTermination(Action action)
    {
      if (myIsEternal)
        return;
      lock (myActions)
      {
        if (IsAlive)
        {
          myActions.Add(action);
          return;
        }
      }
      action();
    }

    public void OnTermination(IDisposable disposable) => OnTermination(disposable.Dispose);

    public void AddAction(Action action) => OnTermination(action);

    public void AddDispose(IDisposable disposable) => OnTermination(disposable);

    /// <summary>Keeps the object reachable until the lifetime ends.</summary>
    public void AddRef(object value) => OnTermination(() => GC.KeepAlive(value));

    public void Bracket(Action opening, Action closing)
    {
      AssertIsAlive();
      opening();
      OnTermination(closing);
    }

    public void AssertIsAlive()
    {
      if (!IsAlive)
        throw new InvalidOperationException("The lifetime has already ended.");
    }

    internal void Terminate()
    {
      Action[] actions;
      lock (myActions)
      {
        if (!IsAlive)
          return;
        IsAlive = false;
        actions = myActions.ToArray();
        myActions.Clear();
      }
      myCancellation.Cancel();
      for (var i = actions.Length - 1; i >= 0; i--)
        actions[i]();
    }
  }

  /// <summary>Owns a lifetime and ends it.</summary>
  public sealed class LifetimeDefinition
  {
    public Lifetime Lifetime { get; } = new Lifetime();

    public void Terminate() => Lifetime.Terminate();
  }
}
