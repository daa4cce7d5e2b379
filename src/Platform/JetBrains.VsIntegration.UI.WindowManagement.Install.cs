/*
 * Builds the registry path under which a tool window's registration is kept.
 */
using System;

namespace JetBrains.VsIntegration.UI.WindowManagement.Install
{
  /// <summary>Where the IDE's installer keeps the registration of each tool window.</summary>
  public static class VsToolWindowInstaller
  {
    public const string AttrDefaultCaption = "DefaultCaption";

    public const string AttrToolWindowProductNeutralId = "ProductNeutralId";

    public static RegistryKeyPath GetToolWindowRegistryKey(string registryRoot, Guid toolWindowGuid)
    {
      // ToString("B") gives the braced lowercase form, so a root R yields R\ToolWindows\{guid}.
      return new RegistryKeyPath(registryRoot + "\\ToolWindows\\" + toolWindowGuid.ToString("B"));
    }

    public sealed class RegistryKeyPath
    {
      public RegistryKeyPath(string fullPath)
      {
        FullPath = fullPath;
      }

      public string FullPath { get; }
    }
  }
}
