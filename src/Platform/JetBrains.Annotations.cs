using System;

namespace JetBrains.Annotations
{
  /// <summary>The value is never null.</summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class NotNullAttribute : Attribute
  {
  }

  /// <summary>The value may be null.</summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class CanBeNullAttribute : Attribute
  {
  }

  /// <summary>The type is used from outside this assembly.</summary>
  [AttributeUsage(AttributeTargets.All)]
  public sealed class PublicAPIAttribute : Attribute
  {
  }
}
