using System;
using System.Collections.Generic;

namespace JetBrains.Application.Environment.HostParameters
{
  public sealed class JetHostParameters
  {
    public JetHostParameters(IReadOnlyList<object> items)
    {
      Items = items;
    }

    public IReadOnlyList<object> Items { get; }
  }

  /// <summary>Hands the environment a component that the factory makes when the environment asks.</summary>
  public sealed class CustomComponentHostMixin
  {
    private readonly Func<object> myFactory;

    public CustomComponentHostMixin(Func<object> factory)
    {
      myFactory = factory;
    }

    public object CreateComponent() => myFactory();
  }
}
