namespace JetBrains.Platform.RdFramework
{
  /// <summary>A zone: a part of the program that is active or not.</summary>
  public interface IRdFrameworkZone
  {
  }
}
