using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test does the host's part: its own accounts, token, Documents folder and journal stand-in.
/// Every account stays in Account.All, so assertions look only at this test's token and keys.
/// </summary>
public class DraviNoTests : IDisposable
{
	private const string AddTrade = "/ext/trades/add-by-script";
	private const string Activity = "/linked-platform/update-activity";

	/// <summary>
	/// Also names the temp home folder, so every test gets its own Documents folder and logs file.
	/// </summary>
	private readonly string token = Guid.NewGuid().ToString("N");
	private readonly string logs;
	private readonly int port;
	private readonly DraviNo indicator = new DraviNo();
	private Action stopApi;

	public DraviNoTests()
	{
		var home = Path.Combine(Path.GetTempPath(), token);
		// Creating Documents under the new HOME puts the logs file in this test's folder; tests
		// expect a key there per posted trade, the trade number followed by the closing order id.
		logs = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "Documents")).FullName, "Ellero Logs.txt");
		// Environment variables are process-wide, one reason the assembly turns off parallel
		// tests.
		Environment.SetEnvironmentVariable("HOME", home);
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		Environment.SetEnvironmentVariable("ELLERO_API", $"http://127.0.0.1:{port}/api");
		stopApi = JournalApi.Start(port);
	}

	/// <summary>
	/// Terminates only an indicator still in Configure, so tests that already terminated it are
	/// left alone; stopApi is the latest stop, including the one from a restarted journal.
	/// </summary>
	public void Dispose()
	{
		if (indicator.State == State.Configure)
			indicator.SetState(State.Terminated);
		stopApi();
	}

	private void Configure()
	{
		indicator.SetState(State.SetDefaults);
		indicator.AutomationToken = token;
		indicator.SetState(State.Configure);
	}

	/// <summary>
	/// A GUID name keeps brokerAccountIdentifier and keys distinct from other tests' accounts,
	/// which stay in Account.All.
	/// </summary>
	private Account NewAccount(double cashValue = 1000)
	{
		var account = new Account(Guid.NewGuid().ToString("N"), cashValue);
		Account.All.Add(account);
		return account;
	}

	/// <summary>
	/// Records an opening and a closing execution; the closing order's id is returned.
	/// </summary>
	private static string RoundTrip(Account account, bool isLong, double entry, double exit, int quantity = 1,
		double pointValue = 50, DateTime? openTime = null, DateTime? closeTime = null, double commission = 0)
	{
		// Both executions share one instrument, so SystemPerformance pairs them into one trade;
		// with commission 2.5 and quantity 2, the trade's commission is 2.5*2/2 + 2.5*2/2 = 5.
		var instrument = new Instrument { FullName = "ES 03-27", MasterInstrument = new MasterInstrument { PointValue = pointValue } };
		var exitId = Guid.NewGuid().ToString("N");
		account.AddExecution(new Execution { Instrument = instrument, Order = new Order { IsLong = isLong }, OrderId = Guid.NewGuid().ToString("N"),
			Price = entry, Quantity = quantity, Time = openTime ?? DateTime.Now, Commission = commission });
		account.AddExecution(new Execution { Instrument = instrument, Order = new Order { IsLong = !isLong }, OrderId = exitId,
			Price = exit, Quantity = quantity, Time = closeTime ?? DateTime.Now, Commission = commission });
		return exitId;
	}

	/// <summary>
	/// The bodies that the journal keeps for a route and that carry this test's token.
	/// </summary>
	private List<JsonElement> Posted(string route)
	{
		// Trade bodies carry the token as swtToken and activity bodies as automationToken, so the
		// field is picked by route.
		return JsonDocument.Parse(new RequestController().GetRequest(route)).RootElement.EnumerateArray()
			.Where(body => body.GetProperty(route == AddTrade ? "swtToken" : "automationToken").GetString() == token)
			.ToList();
	}

	private List<JsonElement> WaitForTrades(int count, int seconds = 10)
	{
		// Checks every 100 ms, at most seconds*10 times (10 s by default), and returns whatever is
		// there so the caller's assert shows any shortfall.
		for (var waited = 0; waited < seconds * 10 && Posted(AddTrade).Count < count; waited++)
			Thread.Sleep(100);
		return Posted(AddTrade);
	}

	private string[] Keys()
	{
		// Before anything is written the file may not exist, which counts as no keys.
		return File.Exists(logs) ? File.ReadAllLines(logs) : new string[0];
	}

	[Fact]
	public void ClosedTradeIsPostedOnceAndItsKeyKept()
	{
		var account = NewAccount(25000.5);
		Configure();
		// 14:30 UTC in local time; the body is expected to carry it back as UTC with a Z.
		var open = new DateTime(2026, 12, 1, 14, 30, 0, DateTimeKind.Utc).ToLocalTime();
		// A short from 4100.25 to 4090 is 10.25 points, times point value 50 and 2 contracts, less
		// 5 commission: 1020.
		var exitId = RoundTrip(account, false, 4100.25, 4090, 2, 50, open, open.AddMinutes(45), 2.5);

		var trade = Assert.Single(WaitForTrades(1));
		// A wait after the first post shows that no second post follows.
		Thread.Sleep(2500);
		Assert.Single(Posted(AddTrade));
		Assert.Equal("1" + exitId, trade.GetProperty("tradeId").GetString());
		Assert.Equal(account.Name, trade.GetProperty("brokerAccountIdentifier").GetString());
		Assert.Equal(25000.5, trade.GetProperty("accountBalance").GetDouble());
		Assert.Equal("ES 03-27", trade.GetProperty("assetTicker").GetString());
		Assert.Equal("SELL", trade.GetProperty("side").GetString());
		Assert.Equal("2026-12-01T14:30:00Z", trade.GetProperty("openTime").GetString());
		Assert.Equal("2026-12-01T15:15:00Z", trade.GetProperty("closeTime").GetString());
		Assert.Equal(4100.25, trade.GetProperty("entryPrice").GetDouble());
		Assert.Equal(4090, trade.GetProperty("closePrice").GetDouble());
		Assert.Equal(2, trade.GetProperty("contracts").GetInt32());
		Assert.Equal(5, trade.GetProperty("commission").GetDouble());
		Assert.Equal(10.25 * 50 * 2 - 5, trade.GetProperty("netProfit").GetDouble());
		Assert.Contains("1" + exitId, Keys());
	}

	[Fact]
	public void KeyAlreadyInTheLogsIsNotPostedAgain()
	{
		var account = NewAccount();
		var sentId = RoundTrip(account, true, 100, 101);
		// Trade 1's key is on file before Configure, so only trade 2 is expected, its key appended
		// after the existing line.
		File.WriteAllLines(logs, new[] { "1" + sentId });
		Configure();

		var newId = RoundTrip(account, true, 100, 102);

		var trade = Assert.Single(WaitForTrades(1));
		Assert.Equal("2" + newId, trade.GetProperty("tradeId").GetString());
		Assert.Equal(new[] { "1" + sentId, "2" + newId }, Keys());
	}

	[Fact]
	public void FailedPostWritesNoKeyAndALaterPassPostsTheTrade()
	{
		var account = NewAccount();
		Configure();
		// With the journal down, trade 1's post fails and no key may be written.
		stopApi();
		var failedId = RoundTrip(account, true, 100, 101);
		Thread.Sleep(2500);
		Assert.Empty(Keys());

		// After the restart, both trades are expected in trade-number order, the failed one
		// included.
		stopApi = JournalApi.Start(port);
		var nextId = RoundTrip(account, true, 100, 99);

		var trades = WaitForTrades(2);
		Assert.Equal(new[] { "1" + failedId, "2" + nextId }, trades.Select(trade => trade.GetProperty("tradeId").GetString()));
		Assert.Equal(new[] { "1" + failedId, "2" + nextId }, Keys());
	}

	[Fact]
	public void TradeWithNoEventIsPostedByTheHistoricPass()
	{
		var exitId = RoundTrip(NewAccount(), true, 100, 101);
		var busy = NewAccount();
		// 150 round trips on one account give trade numbers 1 to 150, so each key is its number
		// plus the closing id.
		var busyKeys = Enumerable.Range(1, 150).Select(number => number + RoundTrip(busy, true, 100, 101)).ToList();
		// Configured and terminated at once under another token; no add-trade body may carry that
		// token.
		var terminated = new DraviNo();
		terminated.SetState(State.SetDefaults);
		terminated.AutomationToken = "terminated" + token;
		terminated.SetState(State.Configure);
		terminated.SetState(State.Terminated);
		Configure();

		// Once the historic pass is posting the busy account's trades, an execution there starts a
		// latest-trade pass over the same trades.
		for (var waited = 0; waited < 3300 && !Keys().Contains(busyKeys[0]); waited++)
			Thread.Sleep(100);
		// Arrives while the historic pass works through the busy account, waited for up to 330 s
		// above; the distinct check below shows no trade is posted twice.
		RoundTrip(busy, true, 100, 101);
		for (var waited = 0; waited < 30 && !busyKeys.Append("1" + exitId).All(Keys().Contains); waited++)
			Thread.Sleep(1000);
		Thread.Sleep(2000);

		// The historic pass also posts other tests' trades, as every account is in Account.All. Each
		// is posted once, and the indicator terminated at the start posts none.
		var tradeIds = Posted(AddTrade).Select(trade => trade.GetProperty("tradeId").GetString()).ToList();
		Assert.Contains("1" + exitId, tradeIds);
		Assert.Equal(tradeIds.Distinct(), tradeIds);
		Assert.DoesNotContain("terminated" + token, new RequestController().GetRequest(AddTrade));
	}

	[Fact]
	public void ActivityIsReportedOnConfigureAndTerminated()
	{
		Configure();
		var configured = Assert.Single(Posted(Activity));
		Assert.Equal("2.0", configured.GetProperty("version").GetString());
		Assert.Equal("1", configured.GetProperty("platformID").GetString());

		// Terminated is expected to add a second activity body.
		indicator.SetState(State.Terminated);
		Assert.Equal(2, Posted(Activity).Count);
	}

	[Fact]
	public async Task ApiThatDoesNotAnswerStopsNeitherConfigureNorTerminated()
	{
		// Started but never accepting, so connections open without any HTTP answer; Configure must
		// still return within 60 s, and Terminated must return after it.
		var silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start();
		Environment.SetEnvironmentVariable("ELLERO_API", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api");
		var configuring = Task.Run(Configure);
		var finished = await Task.WhenAny(configuring, Task.Delay(TimeSpan.FromSeconds(60)));
		silent.Stop();
		Assert.Same(configuring, finished);
		await configuring;
		indicator.SetState(State.Terminated);
	}

	[Fact]
	public void TradeClosedAfterTerminatedIsNotPosted()
	{
		var account = NewAccount();
		Configure();
		indicator.SetState(State.Terminated);

		// Executions after Terminated must lead to no post within 2.5 s.
		RoundTrip(account, true, 100, 101);
		Thread.Sleep(2500);
		Assert.Empty(Posted(AddTrade));
	}

	[Fact]
	public void GetRequestReturnsTheBodyThatTheApiAnswers()
	{
		// Each test starts a fresh journal, whose GET on an empty route is the empty array.
		Assert.Equal("[]", new RequestController().GetRequest(AddTrade));
	}

	[Fact]
	public void StopLossPipValueAndOvernightFollowTheTrade()
	{
		var account = NewAccount();
		Configure();
		var day = new DateTime(2026, 12, 1, 10, 0, 0);
		RoundTrip(account, true, 100, 98, 2, 50, day, day.AddHours(1));
		RoundTrip(account, true, 100, 103, 1, 20, day.AddHours(2), day.AddDays(1));
		RoundTrip(account, false, 100, 96, 1, 50, day.AddHours(3), day.AddHours(4));

		var trades = WaitForTrades(3);
		// Expected stop losses per trade: long 100 to 98 gives 98, long 100 to 103 gives 97, short
		// 100 to 96 gives 104.
		Assert.Equal(new[] { 98.0, 97.0, 104.0 }, trades.Select(trade => trade.GetProperty("stopLossPrice").GetDouble()));
		// Point value times contracts: 50*2, 20*1, 50*1.
		Assert.Equal(new[] { 100.0, 20.0, 50.0 }, trades.Select(trade => trade.GetProperty("pipValue").GetDouble()));
		// Only the second trade closes on a later day.
		Assert.Equal(new[] { false, true, false }, trades.Select(trade => trade.GetProperty("overnight").GetBoolean()));
	}

	[Fact]
	public void BodyKeepsADecimalPointAndNamesTheSide()
	{
		var culture = CultureInfo.CurrentCulture;
		// de-DE writes a comma as the decimal separator, so this checks that numbers keep a point.
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			foreach (var side in new[] { "Long", "Short" })
			{
				var body = JsonDocument.Parse(new TradeFromScript("t", "b", "a", 1234.5678, "p", "1x", "ES", side, "o", "c",
					4100.25, 4090.5, 4080.75, -1.5, 12.5, 2.25, 3, true, 0.5, 1.5, 0.25, 0.75).ToString()).RootElement;
				Assert.Equal(side == "Long" ? "BUY" : "SELL", body.GetProperty("side").GetString());
				// 1234.5678 is expected rounded to three decimals.
				Assert.Equal(1234.568, body.GetProperty("accountBalance").GetDouble());
				Assert.Equal(4080.75, body.GetProperty("stopLossPrice").GetDouble());
				Assert.Equal(-1.5, body.GetProperty("netProfit").GetDouble());
				Assert.Equal(0.75, body.GetProperty("exitEfficiency").GetDouble());
			}
		}
		finally
		{
			// Restores the culture so later tests run under the original one.
			CultureInfo.CurrentCulture = culture;
		}
	}
}
