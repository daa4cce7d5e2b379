/*
 * Marks the components in this root namespace as needing the IJustVs17EnvZone environment zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.VisualStudio.JustVs17.Zones;
using JetBrains.ProjectModel;
using JetBrains.VsIntegration.Shell.Features.Debugger;
using JetBrains.VsIntegration.Zones;
namespace JetBrains.Platform.VisualStudio.JustVs17
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IJustVs17EnvZone>
  {
  }
}
