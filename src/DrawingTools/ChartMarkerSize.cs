/*
 * Defines five marker sizes ordered from smallest to largest, numbered 0 to 4.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Drawing2D;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;

namespace NinjaTrader.NinjaScript.DrawingTools
{
    /// <summary>
    /// Conversion of these values to and from display text goes through the named converter.
    /// </summary>
    [TypeConverter(typeof(NinjaTrader.Core.CoreEnumConverter))]
    public enum ChartMarkerSize
    {
        ExtraSmall,
        Small,
        Medium,
        Large,
        ExtraLarge
    }
}
