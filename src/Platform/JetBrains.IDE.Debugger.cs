namespace JetBrains.IDE.Debugger
{
  /// <summary>A zone: a part of the program that is active or not.</summary>
  public interface IDebuggerZone
  {
  }
}
