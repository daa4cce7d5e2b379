/*
 * Builds the General options page as a new WPF panel on each call: a single "General" text block
 * inside an 8-unit margin.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JetBrains.Application.Environment;
using JetBrains.Lifetimes;

namespace JetBrains.VsIntegration.Shell
{
  /// <summary>The General options page (WPF).</summary>
  public static class VsPackageGeneralOptionsPage
  {
    public static Visual CreateView(Lifetime lifetime, JetEnvironment environment)
    {
      return new StackPanel
      {
        Margin = new Thickness(8),
        Children = { new TextBlock { Text = "General" } }
      };
    }
  }
}
