namespace JetBrains.Application.Icons
{
  /// <summary>Gives the icons in the current theme.</summary>
  public interface IThemedIconManager
  {
  }
}
