namespace JetBrains.ProjectModel
{
  /// <summary>A zone: a part of the program that is active or not.</summary>
  public interface IProjectModelZone
  {
  }
}

namespace JetBrains.ProjectModel
{
  /// <summary>A component that lives as long as the open solution.</summary>
  [System.AttributeUsage(System.AttributeTargets.Class)]
  public sealed class SolutionComponentAttribute : System.Attribute
  {
    public SolutionComponentAttribute(JetBrains.Application.Parts.Instantiation instantiation)
    {
      Instantiation = instantiation;
    }

    public JetBrains.Application.Parts.Instantiation Instantiation { get; }
  }
}
