// Stand-in for the trading platform's accounts, executions and trade performance, which the
// platform provides to the plug-in and which are not on these machines. The host's part creates
// accounts, adds them to Account.All and records executions with AddExecution.
// SystemPerformance pairs executions into trades for real, but it has no prices between entry and
// exit, so MaeCurrency, MfeCurrency, EntryEfficiency and ExitEfficiency stay 0.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
	public enum AccountItem { CashValue }

	public enum Currency { UsDollar }

	public class Account
	{
		/// <summary>
		/// Safe to enumerate while the host adds accounts.
		/// </summary>
		public static readonly ConcurrentBag<Account> All = new ConcurrentBag<Account>();

		private readonly List<Execution> executions = new List<Execution>();
		private readonly double cashValue;

		public Account(string name, double cashValue)
		{
			Name = name;
			this.cashValue = cashValue;
		}

		public string Name { get; private set; }

		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;

		/// <summary>
		/// A copy, so a reader is not disturbed by executions recorded meanwhile.
		/// </summary>
		public Execution[] Executions
		{
			get { lock (executions) return executions.ToArray(); }
		}

		public double Get(AccountItem item, Currency currency)
		{
			return cashValue;
		}

		public void AddExecution(Execution execution)
		{
			execution.Account = this;
			lock (executions) executions.Add(execution);
			ExecutionUpdate?.Invoke(this, new ExecutionEventArgs(execution));
		}
	}

	public class ExecutionEventArgs : EventArgs
	{
		public ExecutionEventArgs(Execution execution)
		{
			Execution = execution;
		}

		public Execution Execution { get; private set; }
	}

	public class Execution
	{
		public Account Account { get; set; }
		public Instrument Instrument { get; set; }
		public Order Order { get; set; }
		public string OrderId { get; set; }
		public double Price { get; set; }
		public int Quantity { get; set; }
		public DateTime Time { get; set; }
		public double Commission { get; set; }
	}

	public class Order
	{
		/// <summary>
		/// True for a buy.
		/// </summary>
		public bool IsLong { get; set; }
	}

	public class Instrument
	{
		public string FullName { get; set; }
		public MasterInstrument MasterInstrument { get; set; }
	}

	public class MasterInstrument
	{
		public double PointValue { get; set; }
	}

	public class Trade
	{
		public int TradeNumber { get; set; }
		public Execution Entry { get; set; }
		public Execution Exit { get; set; }
		public int Quantity { get; set; }
		public double ProfitCurrency { get; set; }
		public double Commission { get; set; }
		public double MaeCurrency { get; set; }
		public double MfeCurrency { get; set; }
		public double EntryEfficiency { get; set; }
		public double ExitEfficiency { get; set; }
	}

	public class SystemPerformance
	{
		public List<Trade> AllTrades { get; } = new List<Trade>();

		/// <summary>
		/// Pairs the executions in their order, per instrument, first in first out, into round
		/// trips numbered from 1 in the order they close. A partial close makes a trade of the
		/// matched quantity.
		/// </summary>
		public static SystemPerformance Calculate(IEnumerable<Execution> executions)
		{
			var performance = new SystemPerformance();
			var openLots = new Dictionary<string, List<(Execution Entry, int Open)>>();
			foreach (var exit in executions)
			{
				if (!openLots.TryGetValue(exit.Instrument.FullName, out var lots))
					openLots[exit.Instrument.FullName] = lots = new List<(Execution Entry, int Open)>();
				var left = exit.Quantity;
				while (left > 0 && lots.Count > 0 && lots[0].Entry.Order.IsLong != exit.Order.IsLong)
				{
					var entry = lots[0].Entry;
					var matched = Math.Min(left, lots[0].Open);
					var commission = entry.Commission * matched / entry.Quantity + exit.Commission * matched / exit.Quantity;
					var points = entry.Order.IsLong ? exit.Price - entry.Price : entry.Price - exit.Price;
					performance.AllTrades.Add(new Trade
					{
						TradeNumber = performance.AllTrades.Count + 1,
						Entry = entry,
						Exit = exit,
						Quantity = matched,
						Commission = commission,
						ProfitCurrency = points * entry.Instrument.MasterInstrument.PointValue * matched - commission
					});
					lots[0] = (entry, lots[0].Open - matched);
					if (lots[0].Open == 0)
						lots.RemoveAt(0);
					left -= matched;
				}
				if (left > 0)
					lots.Add((exit, left));
			}
			return performance;
		}
	}
}
