namespace JetBrains.Application.Shortcuts.ShortcutManager
{
  /// <summary>Which shortcuts work while a view has the focus.</summary>
  public enum ShortcutScope
  {
    Application,
    TextEditor,
  }
}
