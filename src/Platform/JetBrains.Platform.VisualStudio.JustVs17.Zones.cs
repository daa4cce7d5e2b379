namespace JetBrains.Platform.VisualStudio.JustVs17.Zones
{
  /// <summary>A zone: a part of the program that is active or not.</summary>
  public interface IJustVs17EnvZone
  {
  }
}
