using System;
using JetBrains.Application.Parts;

namespace JetBrains.ProjectModel
{
  /// <summary>A zone: a part of the program that is active or not.</summary>
  public interface IProjectModelZone
  {
  }

  /// <summary>A component that lives as long as the open solution.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SolutionComponentAttribute : Attribute
  {
    public SolutionComponentAttribute(Instantiation instantiation)
    {
      Instantiation = instantiation;
    }

    public Instantiation Instantiation { get; }
  }
}
