using System;

namespace JetBrains.Application.BuildScript.Application.Zones
{
  /// <summary>
  /// Marks a class whose IRequire interfaces name the zones the components of its namespace need;
  /// with a zone type, marks one component as needing that zone.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute
  {
    public ZoneMarkerAttribute()
    {
    }

    public ZoneMarkerAttribute(Type zone)
    {
      Zone = zone;
    }

    public Type Zone { get; }
  }

  /// <summary>Declares that a zone must be active.</summary>
  public interface IRequire<TZone>
  {
  }
}
