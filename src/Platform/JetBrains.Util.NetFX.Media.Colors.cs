/*
 * Packs a colour as 0xAARRGGBB and converts it for WinForms.
 */
using System.Drawing;

namespace JetBrains.Util.NetFX.Media.Colors
{
  /// <summary>A colour as 0xAARRGGBB.</summary>
  public readonly struct JetRgbaColor
  {
    public JetRgbaColor(uint argb)
    {
      Argb = argb;
    }

    public uint Argb { get; }
  }

  public static class JetRgbaColorEx
  {
    /// <summary>
    /// The unchecked cast keeps the bits, so 0xFF0000FF becomes -16776961, which FromArgb reads as
    /// opaque blue.
    /// </summary>
    public static Color ToWinFormsColor(this JetRgbaColor color) => Color.FromArgb(unchecked((int) color.Argb));
  }
}
