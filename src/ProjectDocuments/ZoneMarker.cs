/*
 * Marks this namespace's components as needing both the document model zone and the project model
 * zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
namespace JetBrains.Platform.VisualStudio.JustVs17.ProjectDocuments
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IDocumentModelZone>, IRequire<IProjectModelZone>
  {
  }
}
