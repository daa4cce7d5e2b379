// Stand-in for the IDE's debugger engine API (Microsoft.VisualStudio.Debugger), which no registry
// serves: a stack frame holds named values, and evaluating an expression looks it up in them. The
// work queued on a work list runs only when the list executes.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Interop;

namespace Microsoft.VisualStudio.Debugger
{
  /// <summary>A base for data that callers attach to the engine's objects.</summary>
  public class DkmDataItem
  {
  }

  public class DkmProcess
  {
    public DkmEngineSettings EngineSettings { get; } = new DkmEngineSettings();
  }

  public class DkmEngineSettings
  {
    public DkmLanguage GetLanguage(DkmCompilerId compilerId) => new DkmLanguage(compilerId);
  }

  public class DkmCompilerId
  {
    public DkmCompilerId(Guid languageId)
    {
      LanguageId = languageId;
    }

    public Guid LanguageId { get; }
  }

  public class DkmRuntimeInstance
  {
  }

  public class DkmThread
  {
  }

  /// <summary>Queued work, run when the list executes unless it was cancelled first.</summary>
  public class DkmWorkList
  {
    private readonly List<Action> myWork = new List<Action>();
    private bool myIsCancelled;

    private DkmWorkList()
    {
    }

    /// <summary>
    /// The completion routine is ignored in this stub, so nothing is told when the list finishes;
    /// the debugger's own work list calls it once its work completes.
    /// </summary>
    public static DkmWorkList Create(Action<object> completionRoutine) => new DkmWorkList();

    public void Cancel() => myIsCancelled = true;

    public void BeginExecution()
    {
      if (myIsCancelled)
        return;
      foreach (var work in myWork.ToArray())
        work();
      myWork.Clear();
    }

    internal void Add(Action work) => myWork.Add(work);
  }
}

namespace Microsoft.VisualStudio.Debugger.CallStack
{
  /// <summary>A value that a stack frame holds: what evaluating its name gives.</summary>
  public class DkmFrameValue
  {
    public DkmFrameValue(string name, string value, string type, bool throws = false, bool timesOut = false)
    {
      Name = name;
      Value = value;
      Type = type;
      Throws = throws;
      TimesOut = timesOut;
    }

    public string Name { get; }
    public string Value { get; }
    public string Type { get; }
    public bool Throws { get; }
    public bool TimesOut { get; }
  }

  public class DkmStackFrame
  {
    private readonly Dictionary<string, DkmFrameValue> myValues = new Dictionary<string, DkmFrameValue>();

    public DkmStackFrame(Guid languageId, params DkmFrameValue[] values)
    {
      CompilerId = new DkmCompilerId(languageId);
      foreach (var value in values)
        myValues[value.Name] = value;
      AD7Object = new AD7StackFrame(this);
    }

    public DkmProcess Process { get; } = new DkmProcess();
    public DkmCompilerId CompilerId { get; }
    public DkmRuntimeInstance RuntimeInstance { get; } = new DkmRuntimeInstance();
    public DkmThread Thread { get; } = new DkmThread();

    /// <summary>This frame as the debugger's AD7 interface hands it out.</summary>
    public IDebugStackFrame2 AD7Object { get; }

    public static DkmStackFrame ExtractFromAD7Object(IDebugStackFrame2 frame)
    {
      return (frame as AD7StackFrame)?.Frame ?? throw new ArgumentException("The object is not a frame of this debugger.", nameof(frame));
    }

    internal DkmFrameValue TryGetValue(string name) => myValues.TryGetValue(name, out var value) ? value : null;

    /// <summary>
    /// Every member below answers E_NOTIMPL with empty outputs in this stub, and only the link back
    /// to the frame works; the debugger's own AD7 frames answer these.
    /// </summary>
    private class AD7StackFrame : IDebugStackFrame2
    {
      public AD7StackFrame(DkmStackFrame frame)
      {
        Frame = frame;
      }

      public DkmStackFrame Frame { get; }

      public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt) { ppCodeCxt = null; return VSConstants.E_NOTIMPL; }
      public int GetDocumentContext(out IDebugDocumentContext2 ppCxt) { ppCxt = null; return VSConstants.E_NOTIMPL; }
      public int GetName(out string pbstrName) { pbstrName = null; return VSConstants.E_NOTIMPL; }
      public int GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] pFrameInfo) => VSConstants.E_NOTIMPL;
      public int GetPhysicalStackRange(out ulong paddrMin, out ulong paddrMax) { paddrMin = paddrMax = 0; return VSConstants.E_NOTIMPL; }
      public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt) { ppExprCxt = null; return VSConstants.E_NOTIMPL; }
      public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage) => VSConstants.E_NOTIMPL;
      public int GetDebugProperty(out IDebugProperty2 ppProperty) { ppProperty = null; return VSConstants.E_NOTIMPL; }
      public int EnumProperties(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, uint dwTimeout, out uint pcelt, out IEnumDebugPropertyInfo2 ppEnum) { pcelt = 0; ppEnum = null; return VSConstants.E_NOTIMPL; }
      public int GetThread(out IDebugThread2 ppThread) { ppThread = null; return VSConstants.E_NOTIMPL; }
    }
  }
}

namespace Microsoft.VisualStudio.Debugger.Evaluation
{
  [Flags]
  public enum DkmEvaluationFlags
  {
    None = 0,
    ForceRealFuncEval = 0x1,
    AllowBreakpoints = 0x2,
  }

  [Flags]
  public enum DkmFuncEvalFlags
  {
    None = 0,
  }

  [Flags]
  public enum DkmEvaluationResultFlags
  {
    None = 0,
    ExceptionThrown = 0x8000,
  }

  public class DkmLanguage
  {
    public DkmLanguage(DkmCompilerId id)
    {
      Id = id;
    }

    public DkmCompilerId Id { get; }
  }

  public class DkmInspectionSession : IDisposable
  {
    public bool IsClosed { get; private set; }

    public static DkmInspectionSession Create(DkmProcess process, DkmDataItem dataItem) => new DkmInspectionSession();

    public void Dispose() => IsClosed = true;
  }

  public class DkmLanguageExpression : IDisposable
  {
    private DkmLanguageExpression(string text)
    {
      Text = text;
    }

    public string Text { get; }

    public static DkmLanguageExpression Create(DkmLanguage language, DkmEvaluationFlags flags, string text, DkmDataItem dataItem) => new DkmLanguageExpression(text);

    public void Dispose()
    {
    }
  }

  public class DkmInspectionContext
  {
    private readonly DkmInspectionSession mySession;

    private DkmInspectionContext(DkmInspectionSession session)
    {
      mySession = session;
    }

    /// <summary>
    /// Every argument but the session is ignored in this stub: timeout, flags, radix and language
    /// change nothing, unlike the debugger's own inspection context.
    /// </summary>
    public static DkmInspectionContext Create(DkmInspectionSession session, DkmRuntimeInstance runtimeInstance, DkmThread thread, int timeout,
      DkmEvaluationFlags evaluationFlags, DkmFuncEvalFlags funcEvalFlags, int radix, DkmLanguage language, object returnValue)
    {
      return new DkmInspectionContext(session);
    }

    /// <summary>Queues the evaluation on the work list: the expression names a value of the frame, or it fails.</summary>
    public void EvaluateExpression(DkmWorkList workList, DkmLanguageExpression expression, DkmStackFrame frame, Action<DkmEvaluateExpressionAsyncResult> completionRoutine)
    {
      workList.Add(() =>
      {
        var value = frame.TryGetValue(expression.Text);
        DkmEvaluationResult result;
        if (mySession.IsClosed)
          result = new DkmFailedEvaluationResult(expression.Text, "The inspection session is closed.");
        else if (value == null)
          result = new DkmFailedEvaluationResult(expression.Text, "The name '" + expression.Text + "' does not exist in the current context");
        else if (value.TimesOut)
          result = new DkmFailedEvaluationResult(expression.Text, "Evaluation timed out");
        else
          result = new DkmSuccessEvaluationResult(expression.Text, value.Value, value.Type, value.Throws ? DkmEvaluationResultFlags.ExceptionThrown : DkmEvaluationResultFlags.None);
        completionRoutine(new DkmEvaluateExpressionAsyncResult(result));
      });
    }
  }

  public class DkmEvaluateExpressionAsyncResult
  {
    public DkmEvaluateExpressionAsyncResult(DkmEvaluationResult resultObject)
    {
      ResultObject = resultObject;
    }

    /// <summary>
    /// Fixed at 0 in this stub, so no result here reports an error code; the debugger's own result
    /// carries the HRESULT of the operation.
    /// </summary>
    public int ErrorCode => 0;

    public DkmEvaluationResult ResultObject { get; }
  }

  public abstract class DkmEvaluationResult : IDisposable
  {
    protected DkmEvaluationResult(string fullName)
    {
      FullName = fullName;
    }

    public string FullName { get; }

    public void Dispose()
    {
    }
  }

  public class DkmSuccessEvaluationResult : DkmEvaluationResult
  {
    public DkmSuccessEvaluationResult(string fullName, string value, string type, DkmEvaluationResultFlags flags) : base(fullName)
    {
      Value = value;
      Type = type;
      Flags = flags;
    }

    public string Value { get; }
    public string Type { get; }
    public DkmEvaluationResultFlags Flags { get; }
  }

  public class DkmFailedEvaluationResult : DkmEvaluationResult
  {
    public DkmFailedEvaluationResult(string fullName, string errorMessage) : base(fullName)
    {
      ErrorMessage = errorMessage;
    }

    public string ErrorMessage { get; }
  }
}
