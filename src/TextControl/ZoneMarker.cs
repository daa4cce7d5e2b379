/*
 * Marks this namespace's components as needing the Visual Studio text controls zone and the Rd
 * framework zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Platform.RdFramework;
using JetBrains.Platform.VisualStudio.JustVs17.Zones;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.VsIntegration.Zones;
namespace JetBrains.Platform.VisualStudio.JustVs17.TextControl
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IVsTextControlsZone>, IRequire<IRdFrameworkZone>
  {
  }
}
