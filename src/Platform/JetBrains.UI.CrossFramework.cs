/*
 * Wraps a WinForms control as an EitherControl. The only way to build one is FromAutomation, which
 * accepts an automation only when the object itself is a WinForms control and otherwise throws
 * ArgumentException.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application.UI.UIAutomation;

namespace JetBrains.UI.CrossFramework
{
  /// <summary>A control of either UI framework; here, a WinForms one.</summary>
  public sealed class EitherControl
  {
    private EitherControl(Control control)
    {
      Control = control;
    }

    public Control Control { get; }

    public static EitherControl FromAutomation(IAutomation automation)
    {
      if (automation is Control control)
        return new EitherControl(control);
      throw new ArgumentException("The automation " + automation + " has no WinForms view.", nameof(automation));
    }
  }
}
