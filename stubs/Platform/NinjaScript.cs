// Stand-in for the trading platform's script API, which loads this plug-in and is not on these
// machines: only what the plug-in calls, plus SetState, through which the host's part drives an
// indicator through its states.
using System;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, Terminated }

	public enum Calculate { OnBarClose }

	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute
	{
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public class Indicator
	{
		public State State { get; private set; }
		public string Description { get; set; }
		public string Name { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DrawHorizontalGridLines { get; set; }
		public bool DrawVerticalGridLines { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public NinjaTrader.Gui.Chart.ScaleJustification ScaleJustification { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }

		protected virtual void OnStateChange()
		{
		}

		/// <summary>
		/// The output window's stand-in: one line on standard output.
		/// </summary>
		public void Print(object value)
		{
			Console.WriteLine(value);
		}

		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}
	}
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public class PriceLevel
	{
	}
}

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification { Right }
}

namespace NinjaTrader.Gui.Tools { }
namespace NinjaTrader.Data { }
namespace NinjaTrader.Core.FloatingPoint { }
