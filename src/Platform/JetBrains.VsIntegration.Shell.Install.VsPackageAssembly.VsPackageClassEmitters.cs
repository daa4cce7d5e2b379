using System;

namespace JetBrains.VsIntegration.Shell.Install.VsPackageAssembly.VsPackageClassEmitters
{
  /// <summary>The package being installed, and for which IDE version.</summary>
  public class PackageInfo
  {
    public PackageInfo(Version vsVersion)
    {
      VsVersion = vsVersion;
    }

    public Version VsVersion { get; }
  }
}
