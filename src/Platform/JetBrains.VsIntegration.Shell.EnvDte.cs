namespace JetBrains.VsIntegration.Shell.EnvDte
{
  /// <summary>The IDE's automation model (DTE).</summary>
  public interface IEnvDteWrapper
  {
  }
}
