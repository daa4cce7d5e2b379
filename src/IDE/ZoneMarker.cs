/*
 * Marks this namespace's components as needing the document model, project model, Visual Studio
 * text controls and Rd framework zones.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DocumentModel;
using JetBrains.Platform.RdFramework;
using JetBrains.ProjectModel;
using JetBrains.VsIntegration.Zones;
namespace JetBrains.Platform.VisualStudio.JustVs17.IDE
{
  [ZoneMarker]
  public class ZoneMarker : 
      IRequire<IDocumentModelZone>, 
      IRequire<IProjectModelZone>, 
      IRequire<IVsTextControlsZone>, 
      IRequire<IRdFrameworkZone>
  {
  }
}
