/*
 * Defines two text placements: a finer one with four corners and four edge midpoints but no
 * center, and a coarser one with four corners and a center.
 */
#region Using declarations
using System.ComponentModel;
using System.Drawing.Drawing2D;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.DrawingTools
{
    /// <summary>
    /// The converter is named by a string, so it is looked up at run time rather than checked when
    /// compiling.
    /// </summary>
    [TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPositionFine
    {
        BottomLeft,
        BottomMiddle,
        BottomRight,
        MiddleLeft,
        MiddleRight,
        TopLeft,
        TopMiddle,
        TopRight
    }

    [TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
    public enum TextPosition
    {
        BottomLeft,
        BottomRight,
        Center,
        TopLeft,
        TopRight
    }
}
