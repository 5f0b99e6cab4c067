/*
 * Draws a button whose text stays readable while disabled. When enabled, painting is left to the
 * base Button. When disabled, OnPaint fills the background itself and draws the text in
 * DisabledTextColor, which is chosen through ContrastRatio. OnEnabledChanged forces a repaint, so
 * the switch between the two paint paths shows at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelreTra.Launcher;

using Color = System.Drawing.Color;

internal sealed class LauncherNavigationButton : Button
{
    internal Color DisabledTextColor
    {
        get
        {
            // 4.5 is the WCAG contrast threshold for normal text, so a ForeColor at or above it
            // against BackColor is kept unchanged.
            if (ContrastRatio(ForeColor, BackColor) >= 4.5)
            {
                return ForeColor;
            }

            // Otherwise the text uses white or black, whichever contrasts more with BackColor.
            // Because the test is >=, a tie picks white.
            return ContrastRatio(Color.White, BackColor) >= ContrastRatio(Color.Black, BackColor)
                ? Color.White
                : Color.Black;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Enabled)
        {
            base.OnPaint(e);
            return;
        }

        using var background = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(background, ClientRectangle);
        // The text is inset 2 pixels on each side within the padding. Math.Max keeps the width and
        // height at zero instead of negative on a very small button.
        var textBounds = new Rectangle(
            Padding.Left + 2,
            Padding.Top,
            Math.Max(0, ClientSize.Width - Padding.Horizontal - 4),
            Math.Max(0, ClientSize.Height - Padding.Vertical));
        var flags = TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        // Only the horizontal part of TextAlign is honoured. Top and bottom alignments are still
        // drawn vertically centred.
        flags |= TextAlign switch
        {
            ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter
                => TextFormatFlags.HorizontalCenter,
            ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight
                => TextFormatFlags.Right,
            _ => TextFormatFlags.Left,
        };
        if (RightToLeft == RightToLeft.Yes)
        {
            flags |= TextFormatFlags.RightToLeft;
        }

        // Without NoPrefix an ampersand is drawn as an underline cue, not as literal text.
        if (!ShowKeyboardCues)
        {
            flags |= TextFormatFlags.NoPrefix;
        }

        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, DisabledTextColor, flags);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // The repaint makes the control switch at once between the base paint path and the custom
        // disabled one.
        Invalidate();
    }

    /// <summary>
    /// Computes the WCAG contrast ratio from sRGB relative luminance, and the argument order does
    /// not matter. The result runs from 1 for equal colours up to 21. For example, white (luminance
    /// 1) against black (luminance 0) gives (1 + 0.05) / (0 + 0.05) = 21.
    /// </summary>
    private static double ContrastRatio(Color first, Color second)
    {
        static double Luminance(Color color) =>
            (0.2126 * Linear(color.R)) + (0.7152 * Linear(color.G)) + (0.0722 * Linear(color.B));

        static double Linear(byte value)
        {
            var channel = value / 255.0;
            // Undoes sRGB gamma. Channel values up to 0.04045 are scaled linearly, and larger ones
            // follow the 2.4 power curve.
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        var firstLuminance = Luminance(first);
        var secondLuminance = Luminance(second);
        return (Math.Max(firstLuminance, secondLuminance) + 0.05)
               / (Math.Min(firstLuminance, secondLuminance) + 0.05);
    }
}
