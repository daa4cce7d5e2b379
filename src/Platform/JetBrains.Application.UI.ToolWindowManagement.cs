namespace JetBrains.Application.UI.ToolWindowManagement
{
  /// <summary>The id of a tool window, the same for every IDE.</summary>
  public readonly struct ToolWindowId
  {
    public ToolWindowId(string stringId)
    {
      StringId = stringId;
    }

    public string StringId { get; }

    public override string ToString() => StringId;
  }
}
