/*
 * Picks the base class that a generated Visual Studio package type derives from. For versions
 * below 17 the inherited choice is kept, and version 17 or later gets VsAsyncPackage17.
 */
using System;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using JetBrains.Build;
using JetBrains.Platform.VisualStudio.JustVs17.Shell.Package;
using JetBrains.Platform.VisualStudio.SinceVs17.Shell.Install;
using JetBrains.Util;
using JetBrains.VsIntegration.Shell.Install.VsPackageAssembly.VsPackageClassEmitters;
namespace JetBrains.Platform.VisualStudio.JustVs17.Shell.Install
{
  [BuildHelper]
  public class VsPackageInstallHelperJustVs17 : VsPackageInstallHelperSinceVs17
  {
  	public VsPackageInstallHelperJustVs17([NotNull] PackageInfo package, [NotNull] ILogger logger) : base(package, logger) {}
  	/// <summary>
  	/// Kept out of line so that the reference to VsAsyncPackage17 is compiled, and its assembly
  	/// loaded, only when this method runs, which happens only for version 17 or later.
  	/// </summary>
  	[MethodImpl(MethodImplOptions.NoInlining)]
  	private static Type GetVsAsyncPackageTypeNoInline() => typeof(VsAsyncPackage17);
  	protected override Type GetVsPackageBaseClass
  	{
  		[MethodImpl(MethodImplOptions.NoInlining)]
  		get
  		{
  			if (myPackage.VsVersion.Major < 17)
  				return base.GetVsPackageBaseClass;
  	
  			return GetVsAsyncPackageTypeNoInline();
  		}
  	}
  }
}
