using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Sends each closed trade on every account to the Ellero API once, keyed by trade number
    /// plus exit order id, and keeps the sent keys in a file under the user's Documents folder so
    /// restarts do not resend them.
    /// </summary>
    public class DraviNo : Indicator
    {
        private const string ELLERO_LOGS = "Ellero Logs.txt";
        private const string version = "2.0";
        private const string platformID = "1";

        /// <summary>
        /// A list of trades that have already been registered on Ellero.
        /// It is used to verify whether the trade has already been registered, 
        /// meaning that it should not be registered again.
        /// </summary>
        private List<string> RegisteredTrades;

        /// <summary>
        /// The entities that are responsible to perform HTTP requests on Ellero API.
        /// </summary>
        private RequestController REQUESTS;

        /// <summary>
        /// This latest execution event is accessed by a distinctive thread. This one is responsible
        /// for adding the newest added trade. This is done for performance purposes because we always add
        /// the latest trade. With a distinctive thread, we add all the trades but not blocking the main
        /// thread.
        /// </summary>
        private ExecutionEventArgs LastExecutionArgs;

        /// <summary>
        /// If this flag is set to True, it means that there is a trade that
        /// was not processed yet and should be added to Ellero.
        /// </summary>
        private bool NeedToAdd;

        /// <summary>
        /// Set at Terminated; it wakes both background loops and ends them.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim LoopsStopped = new System.Threading.ManualResetEventSlim();

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = @"Automate your trading journal with Ellero.";
                Name = "DraviNo";
                Calculate = Calculate.OnBarClose;
                IsOverlay = false;
                DisplayInDataBox = true;
                DrawOnPricePanel = true;
                DrawHorizontalGridLines = true;
                DrawVerticalGridLines = true;
                PaintPriceMarkers = true;
                ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                IsSuspendedWhileInactive = true;
                AutomationToken = string.Empty;
            }
            else if (State == State.Configure)
            {
                REQUESTS = new RequestController();
                RegisteredTrades = new List<string>();

                /*
                 * We will register an event when a new trade is added 
                 * so that we don't need to iterate over all the trades in order
                 * to process only the latest executions.
                 */
                foreach (var acc in Account.All)
                {
                    // Subscribes to every account that exists at configure time; accounts added
                    // later are only picked up by the five-minute historic pass.
                    acc.ExecutionUpdate += AccountExecutionUpdated;
                }

                // The sent keys must be loaded before the background loops start, otherwise the
                // first pass would see an empty list and post every trade again.
                RetrieveRegisterTrades();
                // Both loops run until the Terminated state.
                Task.Run(() => { ReviewLatestTrades(); });
                Task.Run(() => { ReviewHistoricTrades(); });
                UpdateLastActivity();
            }
            else if (State == State.Terminated)
            {
                foreach (var acc in Account.All)
                {
                    // A new delegate over the same method compares equal to the one added, so this
                    // removes the earlier subscription.
                    acc.ExecutionUpdate -= AccountExecutionUpdated;
                }
                LoopsStopped.Set();
                UpdateLastActivity();
            }
        }

        /// <summary>
        /// Only the newest event is kept; bursts of executions collapse into one pass, which is
        /// fine because that pass rechecks every trade on the account.
        /// </summary>
        private void AccountExecutionUpdated(object sender, ExecutionEventArgs e)
        {
            LastExecutionArgs = e;
            NeedToAdd = true;
        }

        private void ProcessLatestTrade(ExecutionEventArgs e)
        {
            // Recalculates all trades for the account rather than just the new execution, so any
            // trade missed earlier on this account is also caught here.
            var latestTrades = SystemPerformance.Calculate(e.Execution.Account.Executions).AllTrades;
            foreach (var latestTrade in latestTrades)
            {
                // The key is the trade number followed by the exit order id with no separator, for
                // example trade 12 with exit order 345 gives "12345".
                if (VerifyNotRegistered($"{latestTrade.TradeNumber}{latestTrade.Exit.OrderId}"))
                {
                    // The key is only written once the post returns without an exception, so a
                    // failed post is retried on a later pass.
                    if (RegisterTrade(latestTrade))
                        PersistTrade($"{latestTrade.TradeNumber}{latestTrade.Exit.OrderId}");
                }
            }
        }

        public void ReviewLatestTrades()
        {
            // Polls once a second, so a new trade is posted about one to two seconds after its
            // execution event.
            while (!LoopsStopped.Wait(1000)) // Waits 1s, or ends at Terminated.
            {
                if (NeedToAdd)
                {
                    Print($"{DateTime.Now} | Ellero - Reviewing latest trades...");
                    // The flag is cleared before processing, so an event that arrives during the
                    // pass starts the next one.
                    NeedToAdd = false;
                    // One pass at a time, so the two loops never post the same trade twice.
                    lock (RegisteredTrades) ProcessLatestTrade(LastExecutionArgs);
                }
            }
        }

        public void ReviewHistoricTrades()
        {
            // Waits first, so the first full recheck happens five minutes after start-up.
            while (!LoopsStopped.Wait(5 * 60 * 1000)) // Waits 5 minutes, or ends at Terminated.
            {
                Print($"{DateTime.Now} | Ellero - Reviewing historic trades...");
                lock (RegisteredTrades) ProcessHistoricTrades();
            }
        }

        private void ProcessHistoricTrades()
        {
            foreach (Account acc in Account.All)
            {
                var trades = SystemPerformance.Calculate(acc.Executions).AllTrades;
                foreach (var trade in trades)
                {
                    if (VerifyNotRegistered($"{trade.TradeNumber}{trade.Exit.OrderId}"))
                    {
                        if (RegisterTrade(trade))
                            PersistTrade($"{trade.TradeNumber}{trade.Exit.OrderId}");
                    }
                }
            }
        }

        /// <summary>
        /// Fills the in-memory list from the log file, one key per line. A missing or unreadable
        /// file leaves the list empty.
        /// </summary>
        private void RetrieveRegisterTrades()
        {
            try
            {
                var userDocsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ELLERO_LOGS);
                using (var file = new StreamReader(userDocsPath))
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        RegisteredTrades.Add(line.Trim());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds the key to the list before appending it to the file, so a key that can't be written
        /// is still not posted again while the indicator runs.
        /// </summary>
        private void PersistTrade(string tradeKey)
        {
            RegisteredTrades.Add(tradeKey);
            try
            {
                var userDocsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ELLERO_LOGS);
                using (StreamWriter file = new StreamWriter(userDocsPath, true))
                {
                    file.WriteLine(tradeKey);
                    file.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against every stored key, a linear scan on each check.
        /// </summary>
        public bool VerifyNotRegistered(string tradeKey)
        {
            var equalKey = RegisteredTrades.FirstOrDefault(registeredKey => registeredKey.Equals(tradeKey));
            return equalKey == null;
        }

        [NinjaScriptProperty]
        [Display(Name = "AutomationToken", Description = "Your automation token on Ellero", Order = 1, GroupName = "Parameters")]
        public string AutomationToken { get; set; }

        public bool RegisterTrade(Trade trade)
        {
            try
            {
                // Points gained in the trade's favour: for example a long from 100 to 102 gives 2,
                // and a short from 100 to 102 gives -2.
                var priceDif = trade.Entry.Order.IsLong 
                    ? trade.Exit.Price - trade.Entry.Price 
                    : trade.Entry.Price - trade.Exit.Price;
                // The profit value is used only to pick the stop estimate; the posted net profit
                // is trade.ProfitCurrency.
                var profit = priceDif * trade.Entry.Instrument.MasterInstrument.PointValue * trade.Quantity;

                // A losing trade uses its exit as the stop. A winning trade mirrors its exit around
                // its entry; for example a long from 100 to 102 gives 98, and a short from 100 to 98
                // gives 102.
                var estimatedStop = profit < 0 
                    ? trade.Exit.Price
                    : trade.Entry.Price - (trade.Exit.Price - trade.Entry.Price);

                // The pip value is the point value times the quantity, for example 50 times 2
                // contracts gives 100.
                var pipValue = trade.Exit.Instrument.MasterInstrument.PointValue * trade.Quantity;
                
                var req = new TradeFromScript
                (
                    AutomationToken,
                    "NinjaTrader",
                    trade.Exit.Account.Name,
                    trade.Exit.Account.Get(AccountItem.CashValue, Currency.UsDollar),
                    "NinjaTrader",
                    $"{trade.TradeNumber}{trade.Exit.OrderId}",
                    trade.Entry.Instrument.FullName,
                    (trade.Entry.Order.IsLong ? "Long" : "Short"),
                    trade.Entry.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH\\:mm\\:ssZ"),
                    trade.Exit.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH\\:mm\\:ssZ"),
                    trade.Entry.Price,
                    trade.Exit.Price,
                    estimatedStop,
                    trade.ProfitCurrency,
                    pipValue,
                    trade.Commission,
                    trade.Quantity,
                    !SameDay(trade.Entry.Time, trade.Exit.Time),
                    trade.MaeCurrency,
                    trade.MfeCurrency,
                    trade.EntryEfficiency,
                    trade.ExitEfficiency
                );
                // The server's response body is ignored; only an exception counts as failure.
                REQUESTS.PostRequest(req.ToString(), false);
                return true;
            }
            catch(Exception e)
            {
                Print(e.StackTrace);
                return false;
            }
        }

        public bool SameDay(DateTime dateA, DateTime dateB)
        {
            return dateA.Year == dateB.Year && dateA.Month == dateB.Month && dateA.Day == dateB.Day;
        }

        /// <summary>
        /// Reports version and platform to the activity endpoint. It does nothing before Configure
        /// has created the controller, and a failed report is printed, not thrown.
        /// </summary>
        private void UpdateLastActivity()
        {
            if (REQUESTS == null)
                return;

            var request =
            "{" +
                $"\"automationToken\": \"{AutomationToken}\"," +
                $"\"version\": \"{version}\"," +
                $"\"platformID\": \"{platformID}\"" +
            "}";

            try
            {
                REQUESTS.PostRequest(request, true, "POST");
            }
            catch (Exception e)
            {
                Print(e.StackTrace);
            }
        }
    }

    /// <summary>
    /// Holds one trade's payload fields and turns them into the JSON body posted to the add-trade
    /// route.
    /// </summary>
    public class TradeFromScript
    {
        public string swtToken { get; private set; }
        public string brokerName { get; private set; }
        public string brokerAccountIdentifier { get; private set; }
        public double accountBalance { get; private set; }
        public string platform { get; private set; }
        public string tradeId { get; private set; }
        public string assetTicker { get; private set; }
        public string side { get; private set; }
        public string openTime { get; private set; }
        public string closeTime { get; private set; }
        public double entryPrice { get; private set; }
        public double closePrice { get; private set; }
        public double stopLossPrice { get; private set; }
        public double netProfit { get; private set; }
        public double pipValue { get; private set; }
        public double commission { get; private set; }
        public int contracts { get; private set; }
        public bool isOvernight { get; private set; }
        public double mae { get; private set; }
        public double mfe { get; private set; }
        public double entryEfficiency { get; private set; }
        public double exitEfficiency { get; private set; }

        public TradeFromScript
        (
            string swtToken,
            string brokerName,
            string brokerAccountIdentifier,
            double accountBalance,
            string platform,
            string tradeId,
            string assetTicker,
            string side,
            string openTime,
            string closeTime,
            double entryPrice,
            double closePrice,
            double stopLossPrice,
            double netProfit,
            double pipValue,
            double commission,
            int contracts,
            bool isOvernight,
            double mae,
            double mfe,
            double entryEfficiency,
            double exitEfficiency
        )
        {
            this.swtToken = swtToken;
            this.brokerName = brokerName;
            this.brokerAccountIdentifier = brokerAccountIdentifier;
            this.accountBalance = accountBalance;
            this.platform = platform;
            this.tradeId = tradeId;
            this.assetTicker = assetTicker;
            this.side = side;
            this.openTime = openTime;
            this.closeTime = closeTime;
            this.entryPrice = entryPrice;
            this.closePrice = closePrice;
            this.stopLossPrice = stopLossPrice;
            this.netProfit = netProfit;
            this.pipValue = pipValue;
            this.commission = commission;
            this.contracts = contracts;
            this.isOvernight = isOvernight;
            this.mae = mae;
            this.mfe = mfe;
            this.entryEfficiency = entryEfficiency;
            this.exitEfficiency = exitEfficiency;
        }

        public override string ToString()
        {
            // JSON is built by hand. String values are not escaped, so a quote in a name or ticker
            // would break the body.
            return
            "{" +
                $"\"accountBalance\": {Math.Round(this.accountBalance, 3).ToString().Replace(',', '.')}," +
                $"\"assetTicker\": \"{this.assetTicker}\"," +
                $"\"platform\": \"NinjaTrader\"," +
                $"\"brokerAccountIdentifier\": \"{this.brokerAccountIdentifier}\"," +
                $"\"brokerName\": \"{this.brokerName}\"," +
                $"\"closePrice\": {Math.Round(this.closePrice,3).ToString().Replace(',', '.')}," +
                $"\"closeTime\": \"{this.closeTime}\"," +
                $"\"contracts\": {this.contracts}," +
                $"\"commission\": {Math.Round(this.commission,3).ToString().Replace(',', '.')}," +
                $"\"entryPrice\": {Math.Round(this.entryPrice,3).ToString().Replace(',', '.')}," +
                $"\"overnight\": {this.isOvernight.ToString().ToLower()}," +
                $"\"mae\": {Math.Round(this.mae, 3).ToString().Replace(',', '.')}," +
                $"\"mfe\": {Math.Round(this.mfe, 3).ToString().Replace(',', '.')}," +
                $"\"entryEfficiency\": {Math.Round(this.entryEfficiency, 3).ToString().Replace(',', '.')}," +
                $"\"exitEfficiency\": {Math.Round(this.exitEfficiency, 3).ToString().Replace(',', '.')}," +
                $"\"netProfit\": {Math.Round(this.netProfit,3).ToString().Replace(',', '.')}," +
                $"\"openTime\": \"{this.openTime}\"," +
                $"\"pipValue\": {Math.Round(this.pipValue, 3).ToString().Replace(',', '.')}," +
                $"\"side\": " + (this.side.StartsWith("L") ? "\"BUY\"," : "\"SELL\",") +
                $"\"stopLossPrice\": {this.stopLossPrice.ToString().Replace(',', '.')}," +
                $"\"swtToken\": \"{this.swtToken}\"," +
                $"\"tradeId\": \"{this.tradeId}\"" +
            "}";
        }
    }

    /// <summary>
    /// Issues blocking HTTP calls to the Ellero API. A call that gets no answer within 30 seconds
    /// throws.
    /// </summary>
    public class RequestController
    {
        private readonly string ELLERO_API = Environment.GetEnvironmentVariable("ELLERO_API") ?? @"https://api.ellero.example/api";
        private const string UPDATE_ACTIVITY_URL = @"/linked-platform/update-activity";
        private const string ROUTE_ADD_TRADE = @"/ext/trades/add-by-script";
        private const int TIMEOUT = 30 * 1000;

        private string currentURL;

        public string GetRequest(string nextPath)
        {
            var request = (HttpWebRequest)WebRequest.Create(String.Format("{0}{1}", ELLERO_API, nextPath));

            request.Timeout = TIMEOUT;
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public string PostRequest(string data, bool updLastActivity, string method = "POST")
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(data);

            // The route is chosen by the flag, not by the body: true sends to update-activity, and
            // false sends to add-trade.
            currentURL = updLastActivity ? UPDATE_ACTIVITY_URL : ROUTE_ADD_TRADE;

            var request = (HttpWebRequest)WebRequest.Create(String.Format("{0}{1}", ELLERO_API, currentURL));

            request.Timeout = TIMEOUT;
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // ContentLength must equal the UTF-8 byte count, not the string length, or non-ASCII
            // text would be cut off.
            request.ContentLength = byteArray.Length;
            request.ContentType = "application/json";
            request.Method = method;

            using (Stream newStream = request.GetRequestStream())
            {
                newStream.Write(byteArray, 0, byteArray.Length);
            }

            // GetResponse throws on a non-success status, and that exception is how callers detect
            // a failed post.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
