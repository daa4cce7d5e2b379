/*
 * Picks the base class of the emitted package class. GetVsPackageBaseClass gives VsPackage17
 * unless a subclass overrides it. PackageBaseClass reads that choice and logs it together with the
 * package's IDE version.
 */
using System;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Util;
using JetBrains.VsIntegration.Shell.Install.VsPackageAssembly.VsPackageClassEmitters;

namespace JetBrains.Platform.VisualStudio.SinceVs17.Shell.Install
{
  /// <summary>Chooses the class the installed package derives from.</summary>
  public class VsPackageInstallHelperSinceVs17
  {
    protected readonly PackageInfo myPackage;
    private readonly ILogger myLogger;

    public VsPackageInstallHelperSinceVs17(PackageInfo package, ILogger logger)
    {
      myPackage = package;
      myLogger = logger;
    }

    protected virtual Type GetVsPackageBaseClass => typeof(VsPackage17);

    /// <summary>The base class of the package class the installer emits.</summary>
    public Type PackageBaseClass
    {
      // Each read logs again, so reading the property twice writes two info lines.
      get
      {
        var type = GetVsPackageBaseClass;
        myLogger.Info("The package for IDE version {0} derives from {1}.", myPackage.VsVersion, type.FullName);
        return type;
      }
    }
  }
}
