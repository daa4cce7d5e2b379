using System;
using JetBrains.Application.Parts;

namespace JetBrains.Application
{
  /// <summary>A component that lives as long as the shell.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ShellComponentAttribute : Attribute
  {
    public ShellComponentAttribute(Instantiation instantiation)
    {
      Instantiation = instantiation;
    }

    public Instantiation Instantiation { get; }
  }
}
