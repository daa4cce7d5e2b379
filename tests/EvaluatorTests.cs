using System;
using System.Threading.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Platform.VisualStudio.JustVs17.IDE.Debugger;
using JetBrains.Util.Logging;
using Microsoft.VisualStudio.Debugger.CallStack;
using Xunit;

namespace JetBrains.Platform.VisualStudio.JustVs17.Tests
{
  public class EvaluatorTests
  {
    /// <summary>
    /// "count" yields a value and type, "Fail()" yields an exception value flagged as thrown, and
    /// "Slow()" times out; "missing" has no entry and is used for the error case.
    /// </summary>
    private readonly DkmStackFrame myFrame = new DkmStackFrame(Guid.Empty,
      new DkmFrameValue("count", "42", "int"),
      new DkmFrameValue("Fail()", "{System.InvalidOperationException}", "System.InvalidOperationException", throws: true),
      new DkmFrameValue("Slow()", null, null, timesOut: true));

    private Task<JetBrains.VsIntegration.IDE.Debugger.IDebugEvaluatorResult> Evaluate(string expression, Lifetime lifetime = null) =>
      new DebugEvaluatorJustVs17(Logger.Interface).EvaluateExpression(lifetime ?? Lifetime.Eternal, myFrame.AD7Object, expression);

    [Fact]
    public void EvaluatesValueTypeAndExceptionFlag()
    {
      var result = Evaluate("count").Result;
      Assert.Equal(("42", "int", false), (result.Value, result.Type, result.IsException));
      Assert.True(Evaluate("Fail()").Result.IsException);
    }

    [Fact]
    public void FailuresAreTimeoutsOrErrorsWithTheEnginesMessage()
    {
      // Failures fault the returned task instead of producing a result, so the assertions read its
      // inner exception.
      Assert.IsType<TimeoutException>(Evaluate("Slow()").Exception.InnerException);
      var failure = Evaluate("missing").Exception.InnerException;
      // Compared through GetType, so only a plain Exception passes and a subclass would not.
      Assert.Equal(typeof(Exception), failure.GetType());
      Assert.Contains("'missing'", failure.Message);
    }

    [Fact]
    public void RefusesOtherFramesAndStopsWhenTheLifetimeEnds()
    {
      var refused = Record.Exception(() => { new DebugEvaluatorJustVs17(Logger.Interface).EvaluateExpression(Lifetime.Eternal, new object(), "count"); });
      Assert.IsType<ArgumentOutOfRangeException>(refused);
      var ended = new LifetimeDefinition();
      ended.Terminate();
      // With a lifetime that has already ended, the task is expected to stay incomplete rather
      // than finish or fault.
      Assert.False(Evaluate("count", ended.Lifetime).IsCompleted);
    }
  }
}
