/*
 * Marks this namespace's components as needing the project model zone and the Rd framework zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Platform.RdFramework;
using JetBrains.ProjectModel;
namespace JetBrains.Platform.VisualStudio.JustVs17.ProjectModel
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IProjectModelZone>, IRequire<IRdFrameworkZone>
  {
  }
}
