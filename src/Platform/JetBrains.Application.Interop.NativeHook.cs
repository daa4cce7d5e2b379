namespace JetBrains.Application.Interop.NativeHook
{
  /// <summary>Hooks into the messages of native windows.</summary>
  public interface IWindowsHookManager
  {
  }
}
