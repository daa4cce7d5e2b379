using System.IO;
using System.Runtime;

namespace JetBrains.Util.Interop
{
  public static class ClrHelpers
  {
    /// <summary>Lets the runtime compile methods on background threads from a recorded profile.</summary>
    public static void EnableMultithreadedJit()
    {
      ProfileOptimization.SetProfileRoot(Path.GetTempPath());
      ProfileOptimization.StartProfile("JetBrains.Platform.VisualStudio.JustVs17.jit");
    }
  }
}
