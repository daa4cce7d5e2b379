/*
 * Marks this namespace's components as needing the Rd framework zone; no other zone is required
 * here.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.VisualStudio.JustVs17.Zones;
using JetBrains.ProjectModel;
using JetBrains.VsIntegration.Zones;
namespace JetBrains.Platform.VisualStudio.JustVs17.Shell
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IRdFrameworkZone>
  {
  }
}
