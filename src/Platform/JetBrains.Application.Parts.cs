namespace JetBrains.Application.Parts
{
  /// <summary>When a component is created and from which threads.</summary>
  public enum Instantiation
  {
    DemandAnyThreadSafe,
    DemandAnyThreadUnsafe,
  }
}
