// Test helpers: stand-in accounts and contracts, the engine on a fresh user data folder, and waits for
// what the engine's worker does in the background.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolsaVan.Tests
{
    /// <summary>
    /// Base class for the engine tests. Each instance gets its own data folder and disposes the
    /// engines it created. ES and MES are static and shared by all tests, and
    /// Core.Globals.UserDataDir is global, so the assembly turns off parallel test runs.
    /// </summary>
    public abstract class Sim : IDisposable
    {
        /// <summary>
        /// Counts up for the whole test run, so account names never repeat between tests.
        /// </summary>
        private static int counter;
        protected static readonly Instrument ES = Instrument.Register("ES 03-27", 50);
        protected static readonly Instrument MES = Instrument.Register("MES 03-27", 5);
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "solsavan-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<IDisposable> owned = new List<IDisposable>();

        protected Sim()
        {
            // Tests move prices (to 5010, 4997 or 4980), so both contracts are put back at 5000
            // before each test.
            NinjaTrader.Core.Globals.UserDataDir = Folder;
            ES.MarketData.Tick(5000);
            MES.MarketData.Tick(5000);
        }

        public virtual void Dispose()
        {
            // Engines are disposed before the folder is deleted. An IOException is swallowed,
            // which leaves the folder behind.
            owned.ForEach(o => o.Dispose());
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        protected static Account NewAccount(string name = "Sim") { return new Account(name + Interlocked.Increment(ref counter)); }

        protected static Order Place(Account account, OrderAction action, int quantity, OrderType type = OrderType.Market,
            double price = 0, string oco = "", Instrument instrument = null)
        {
            // The price goes to the limit slot for Limit orders and to the stop slot for
            // StopMarket orders; Market orders get 0 in both.
            Order order = account.CreateOrder(instrument ?? ES, action, type, OrderEntry.Manual, TimeInForce.Day, quantity,
                type == OrderType.Limit ? price : 0, type == OrderType.StopMarket ? price : 0, oco, "Trader", NinjaTrader.Core.Globals.MaxDate, null);
            account.Submit(new[] { order });
            return order;
        }

        protected static InstrumentTab LocalTab(Account leader, params FollowerRow[] rows)
        {
            return new InstrumentTab { Instrument = ES.FullName, LeaderAccount = leader.Name, Followers = rows.ToList() };
        }

        protected static FollowerRow Row(Account account) { return new FollowerRow { Account = account.Name, Enabled = true }; }

        internal ReplicationEngine Engine(AppSettings settings, Identity identity = null)
        {
            // Without a given identity, each engine gets a freshly generated one. RemoteTests
            // passes its own identity so the other engine can target its RemoteId.
            if (identity == null) { identity = new Identity(); identity.Regenerate(); }
            var engine = new ReplicationEngine(settings, identity);
            owned.Add(engine);
            return engine;
        }

        internal ReplicationEngine Engine(params InstrumentTab[] tabs)
        {
            // A ConvertAfterSeconds of 0.5 is short enough for the late-copy tests to see the
            // conversion within WaitFor's 8 s default. Tests that need the audit or the relay
            // build their own settings.
            return Engine(new AppSettings { Tabs = tabs.ToList(), AuditSeconds = 0, ConvertAfterSeconds = 0.5, RelayUrl = "" });
        }

        protected static int Net(Account account, Instrument instrument = null)
        {
            // Signed net: long is positive and short negative; an account with no position on the
            // contract gives 0.
            lock (account.Positions)
                return account.Positions.Where(p => p.Instrument == (instrument ?? ES))
                    .Select(p => p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity).FirstOrDefault();
        }

        /// <summary>The orders the engine sent to this account (named "RK:…").</summary>
        protected static List<Order> Copies(Account account)
        {
            lock (account.Orders) return account.Orders.Where(o => o.Name.StartsWith("RK:")).ToList();
        }

        protected static List<Order> Working(Account account)
        {
            // Every order not in a terminal state, whether a copy or placed by hand.
            lock (account.Orders) return account.Orders.Where(o => !Order.IsTerminalState(o.OrderState)).ToList();
        }

        protected static void WaitFor(Func<bool> condition, string what, int milliseconds = 8000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // Checks every 20 ms and fails the test with the given description once the deadline
            // has passed.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for: " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads every file in the log folder, so log checks see all lines written so far.
        /// </summary>
        protected static string LogText() { return string.Concat(Directory.GetFiles(Log.Folder).Select(File.ReadAllText)); }

        /// <summary>Gives the engine time to do what it should not do.</summary>
        protected static void Settle(int milliseconds = 700) { Thread.Sleep(milliseconds); }
    }
}
