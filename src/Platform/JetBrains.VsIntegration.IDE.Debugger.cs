using System.Threading.Tasks;
using JetBrains.Lifetimes;

namespace JetBrains.VsIntegration.IDE.Debugger
{
  /// <summary>Evaluates expressions in a stack frame of the debugged process.</summary>
  public interface IDebugEvaluator
  {
    Task<IDebugEvaluatorResult> EvaluateExpression(Lifetime lifetime, object frameObject, string expressionText);
  }

  public interface IDebugEvaluatorResult
  {
    string Value { get; }

    string Type { get; }

    bool IsException { get; }
  }
}
