/*
 * Defines the public five-member enum of text placements: four corners plus Center.
 */
#region Using declarations
using System.ComponentModel;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.DrawingTools
{
	/// <summary>
	/// The converter is named by a string, so its type is resolved when used, not at compile time.
	/// </summary>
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
