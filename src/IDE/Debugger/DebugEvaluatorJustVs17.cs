using System;
using System.Threading.Tasks;
using JetBrains.Application.Parts;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.IDE.Debugger;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Interop;

namespace JetBrains.Platform.VisualStudio.JustVs17.IDE.Debugger
{
  public class DebugEvaluatorJustVs17Result : IDebugEvaluatorResult
  {
    public string Value { get; }

    public string Type { get; }

    public bool IsException { get; }

    public DebugEvaluatorJustVs17Result(string value, string type, bool isException)
    {
      Value = value;
      Type = type;
      IsException = isException;
    }
  }

  [SolutionComponent(Instantiation.DemandAnyThreadSafe)]
  public class DebugEvaluatorJustVs17 : IDebugEvaluator
  {
    private readonly ILogger myLog;
    private const int Timeout = 1500;

    public DebugEvaluatorJustVs17(ILogger log)
    {
      myLog = log;
    }

    public Task<IDebugEvaluatorResult> EvaluateExpression(Lifetime lifetime, object frameObject, string expressionText)
    {
      // Only AD7 stack frames can be mapped to a Concord frame; any other object is rejected.
      if (!(frameObject is IDebugStackFrame2 debugStackFrame)) throw new ArgumentOutOfRangeException("frameObject");

      var resultSource = new TaskCompletionSource<IDebugEvaluatorResult>();
      var dkmStackFrame = DkmStackFrame.ExtractFromAD7Object(debugStackFrame);
      var language = dkmStackFrame.Process.EngineSettings.GetLanguage(dkmStackFrame.CompilerId);

      var inspectionSession = DkmInspectionSession.Create(dkmStackFrame.Process, new VariableDataItem());
      var dkmInspectionContext = DkmInspectionContext.Create(inspectionSession,
        dkmStackFrame.RuntimeInstance, dkmStackFrame.Thread, Timeout,
        DkmEvaluationFlags.ForceRealFuncEval | DkmEvaluationFlags.AllowBreakpoints, DkmFuncEvalFlags.None, 10, language, null);
      // Ending the lifetime closes the session and cancels pending work, so an abandoned request
      // does not keep debugger objects alive.
      lifetime.OnTermination(inspectionSession);

      var worklist = DkmWorkList.Create(list => { });
      lifetime.OnTermination(worklist.Cancel);

      var dkmLanguageExpression = DkmLanguageExpression.Create(
        language, DkmEvaluationFlags.AllowBreakpoints, expressionText, new VariableDataItem());
      lifetime.OnTermination(dkmLanguageExpression);
      myLog.Verbose("Start evaluating {0}", expressionText);

      dkmInspectionContext.EvaluateExpression(worklist, dkmLanguageExpression, dkmStackFrame, context =>
      {
        var failedResult = context.ResultObject as DkmFailedEvaluationResult;
        if (failedResult != null)
        {
          myLog.Warn("Dkm Evaluation failed. {0}", failedResult.ErrorMessage);

          // Timeouts are found by matching the debugger's message text, so any other wording falls
          // through to the general failure branch.
          var timedOut = failedResult.ErrorMessage == "Evaluation timed out" ||
                               failedResult.ErrorMessage == "Function evaluation disabled because a previous function evaluation timed out. You must continue execution to reenable function evaluation.";
          if (timedOut)
          {
            // throw a TimeoutException to be able to differentiate that a time-out occurred and there was no answer.
            resultSource.SetException(new TimeoutException(failedResult.ErrorMessage));
          }
          else
          {
            resultSource.SetException(new Exception(failedResult.ErrorMessage));
          }
          // Result objects are debugger resources and are closed together with the request's
          // lifetime.
          lifetime.OnTermination(context.ResultObject);
        }
        else
        {
          var result = context.ResultObject as DkmSuccessEvaluationResult;
          if (result != null)
          {
            myLog.Info("Dkm expression is evaluated. Error code {0}, ResultObject: {1}.",
              context.ErrorCode, context.ResultObject.FullName);
            // The ExceptionThrown flag means the expression threw, so its value is the exception and
            // not a normal result.
            resultSource.SetResult(new DebugEvaluatorJustVs17Result(result.Value, result.Type, (result.Flags & DkmEvaluationResultFlags.ExceptionThrown) != 0));
            lifetime.OnTermination(context.ResultObject);
          }
          else
          {
            myLog.Warn("Dkm Evaluation error code failed {0}. ResultObject: {1}.",
              context.ErrorCode, context.ResultObject?.FullName);
            // A result that is neither success nor failure still completes the task, so callers
            // never wait forever.
            resultSource.SetException(new Exception("Dkm evaluation failed, error code: " + context.ErrorCode));
          }
        }
      });
      // The callback only runs once the work list executes, so the task stays pending until this
      // call.
      worklist.BeginExecution();

      return resultSource.Task;
    }

    /// <summary>
    /// DkmDataItem is a marker class that exists in the Debugger API, there is no concrete implementation or way to create it. The only thing that can
    /// be provided is a class that extends this DkmDataItem, and some API calls require one be provided. There are no meaningful state requirements for
    /// this data item. It is only used as a marker when evaluating an expression
    /// </summary>
    private class VariableDataItem : DkmDataItem
    {
    }
  }
}
