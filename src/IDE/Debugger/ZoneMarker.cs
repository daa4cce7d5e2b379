using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.IDE.Debugger;

namespace JetBrains.Platform.VisualStudio.JustVs17.IDE.Debugger
{
  // ReSharper disable once RedundantNameQualifier
  public class ZoneMarker : JetBrains.Application.BuildScript.Application.Zones.IRequire<IDebuggerZone>
  {
  }
}
