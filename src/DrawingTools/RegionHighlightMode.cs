/*
 * Declares an assembly-internal choice between highlighting a region by time or by price.
 */
#region Using declarations
using System.Windows.Media.TextFormatting;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.DrawingTools
{
    internal enum RegionHighlightMode
    {
        Time,
        Price
    }
}
