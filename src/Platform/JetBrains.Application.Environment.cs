using System;
using System.Collections.Generic;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Lifetimes;

namespace JetBrains.Application.Environment
{
  /// <summary>A component that lives as long as the environment.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class EnvironmentComponentAttribute : Attribute
  {
  }

  /// <summary>Collects what the host hands to the environment.</summary>
  public sealed class JetHost
  {
    private readonly List<object> myItems;

    private JetHost(List<object> items)
    {
      myItems = items;
    }

    public static JetHost New => new JetHost(new List<object>());

    public JetHost CustomAdd(object item) => new JetHost(new List<object>(myItems) { item });

    public JetHostParameters End() => new JetHostParameters(myItems);
  }

  /// <summary>The environment: holds what the host handed it; it is created without being run.</summary>
  public sealed class JetEnvironment
  {
    private JetEnvironment(Lifetime lifetime, JetHostParameters parameters)
    {
      Lifetime = lifetime;
      Parameters = parameters;
    }

    public Lifetime Lifetime { get; }

    public JetHostParameters Parameters { get; }

    public static JetEnvironment CreateDontRun(Lifetime lifetime, JetHostParameters parameters) => new JetEnvironment(lifetime, parameters);
  }
}
