/*
 * Derives a public drawing tool from PriceLevel that adds no members, so every behavior comes from
 * the base class.
 */
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public class TrendLevel : PriceLevel
	{
		/// <summary>
		/// The empty body still runs the base PriceLevel constructor implicitly.
		/// </summary>
		public TrendLevel()
		{
		}
	}
}
