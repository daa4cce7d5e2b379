namespace JetBrains.Application.UI.UIAutomation
{
  /// <summary>The model of a piece of UI; a WinForms control that implements it is its own view.</summary>
  public interface IAutomation
  {
  }
}
