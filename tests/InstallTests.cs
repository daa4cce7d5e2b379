/*
 * Checks which package base class the install helper picks from the major version in the package
 * info: 17 gives the async package class and 16 gives the plain package class.
 */
using System;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Install;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Util.Logging;
using JetBrains.VsIntegration.Shell.Install.VsPackageAssembly.VsPackageClassEmitters;
using Xunit;

namespace JetBrains.Platform.VisualStudio.JustVs17.Tests
{
  public class InstallTests
  {
    [Fact]
    public void PackageBaseClassIsAsyncFromVersion17AndTheParentsBelow()
    {
      Type BaseClass(int major) => new VsPackageInstallHelperJustVs17(new PackageInfo(new Version(major, 0)), Logger.Interface).PackageBaseClass;

      Assert.Equal(typeof(VsAsyncPackage17), BaseClass(17));
      Assert.Equal(typeof(VsPackage17), BaseClass(16));
    }
  }
}
