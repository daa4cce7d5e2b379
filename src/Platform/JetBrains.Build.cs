using System;

namespace JetBrains.Build
{
  /// <summary>A class the build runs while it installs the product.</summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BuildHelperAttribute : Attribute
  {
  }
}
