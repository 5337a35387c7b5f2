// Does the platform's part: creates the accounts, takes DraviNo to Configure with the token,
// records each execution read from standard input on its account, then waits and terminates.
// dotnet run --project example -- TOKEN WAIT_SECONDS ACCOUNT=CASH [ACCOUNT=CASH ...]
// Input line: account;instrument;pointValue;Buy|Sell;quantity;price;yyyy-MM-ddTHH:mm:ss;orderId;commission
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

var invariant = CultureInfo.InvariantCulture;
foreach (var account in args.Skip(2).Select(arg => arg.Split('=')))
	Account.All.Add(new Account(account[0], double.Parse(account[1], invariant)));

var indicator = new DraviNo();
indicator.SetState(State.SetDefaults);
indicator.AutomationToken = args[0];
indicator.SetState(State.Configure);

string line;
while ((line = Console.ReadLine()) != null)
{
	var field = line.Split(';');
	Account.All.First(account => account.Name == field[0]).AddExecution(new Execution
	{
		Instrument = new Instrument { FullName = field[1], MasterInstrument = new MasterInstrument { PointValue = double.Parse(field[2], invariant) } },
		Order = new Order { IsLong = field[3] == "Buy" },
		Quantity = int.Parse(field[4], invariant),
		Price = double.Parse(field[5], invariant),
		Time = DateTime.ParseExact(field[6], "yyyy-MM-ddTHH:mm:ss", invariant),
		OrderId = field[7],
		Commission = double.Parse(field[8], invariant)
	});
}

Thread.Sleep(int.Parse(args[1]) * 1000);
indicator.SetState(State.Terminated);
