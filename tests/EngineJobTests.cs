/*
 * Checks the engine's one-off jobs and guards on simulated accounts: flattening a whole tab or one
 * row, syncing follower positions to the leader, the divergence audit, turning a late copy into a
 * market order, refused stop copies, and the daily-loss lock. Each test gives accounts known
 * positions with Place, wraps them in a tab and starts an engine through Sim.Engine. It then moves
 * prices with MarketData.Tick and polls with WaitFor, because the engine acts on its own worker.
 * Settle runs before each check that something did not happen, so a late wrong action has time to
 * show.
 */
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;
using Xunit;

namespace SolsaVan.Tests
{
    public class EngineJobTests : Sim
    {
        [Fact]
        public void FlattenTabFlattensLeaderWithoutCopiesAndOnlyTheEnabledFollowers()
        {
            // The leader and the enabled follower are each long 2. The off row is built without
            // Enabled and holds 1 contract, so it must be left alone.
            Account leader = NewAccount(), on = NewAccount(), off = NewAccount();
            Place(leader, OrderAction.Buy, 2);
            Place(on, OrderAction.Buy, 2);
            Place(off, OrderAction.Buy, 1);
            var tab = LocalTab(leader, Row(on), new FollowerRow { Account = off.Name });
            var engine = Engine(tab);
            // With ES at 5000, the leader's limit sell at 5050 stays working, so FlattenTab has to
            // cancel it as well as close the position.
            Order pending = Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5050);
            WaitFor(() => Copies(on).Count == 1, "the leader's target copied");

            engine.FlattenTab(tab);
            WaitFor(() => Net(leader) == 0 && Net(on) == 0, "leader and enabled follower flat");
            Settle();
            Assert.Equal(OrderState.Cancelled, pending.OrderState);
            // The cancel and fill that the flatten itself causes on the leader must not appear in
            // the log as leader events; this is how the test checks the flatten is not copied.
            Assert.DoesNotContain("líder " + leader.Name + " Cancel", LogText());
            Assert.DoesNotContain("líder " + leader.Name + " Fill", LogText());
            Assert.Equal(1, Net(off));
        }

        [Fact]
        public void FlattenRowFlattensThatFollowerAloneAndOnlyLogsADisconnectedOne()
        {
            // The gone account gets its position first and is only then marked Disconnected.
            // FlattenRow can then only log about it, and its 1 contract stays.
            Account leader = NewAccount(), first = NewAccount(), second = NewAccount(), gone = NewAccount();
            foreach (Account a in new[] { first, second, gone }) Place(a, OrderAction.Buy, 1);
            gone.ConnectionStatus = ConnectionStatus.Disconnected;
            FollowerRow firstRow = Row(first), goneRow = Row(gone);
            var tab = LocalTab(leader, firstRow, Row(second), goneRow);
            var engine = Engine(tab);

            // Each call handles only the row it is given. The second row is in the tab but is
            // never asked for, so it stays long 1.
            engine.FlattenRow(tab, firstRow);
            engine.FlattenRow(tab, goneRow);
            WaitFor(() => Net(first) == 0, "the row flattened");
            WaitFor(() => LogText().Contains(gone.Name + ": desconectada, não foi possível zerar"), "the log line");
            Assert.Equal(1, Net(second));
            Assert.Equal(1, Net(gone));
        }

        [Fact]
        public void SyncCancelsCopiesOfFilledOrdersReducesFreelyAndBlocksGrowingWithoutLicence()
        {
            // Start: leader long 2, micro long 3 on MES, behind long 1 on ES.
            Account leader = NewAccount(), micro = NewAccount(), behind = NewAccount();
            Place(leader, OrderAction.Buy, 2);
            Place(micro, OrderAction.Buy, 3, instrument: MES);
            Place(behind, OrderAction.Buy, 1);
            FollowerRow behindRow = Row(behind);
            var tab = LocalTab(leader, new FollowerRow { Account = micro.Name, Enabled = true, Cross = true }, behindRow);
            var engine = Engine(tab);
            // The limit sell at 5010 is copied to both followers. Ticking only ES to 5010 fills
            // the leader (2 to 1) and behind's copy (1 to 0). Micro's copy on MES stays working,
            // because MES is still at 5000.
            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5010);
            WaitFor(() => Copies(micro).Count == 1 && Copies(behind).Count == 1, "both copies");
            ES.MarketData.Tick(5010);
            WaitFor(() => Net(leader) == 1 && Net(behind) == 0, "leader and ES copy filled");
            Order late = Copies(micro)[0];

            // Syncing to the leader's net 1 cuts micro from 3 to 1, a reduction, and cancels its
            // stale copy. Behind would have to grow from 0 to 1, so its row is marked blocked and
            // it stays flat.
            engine.SyncPositions(tab);
            WaitFor(() => Net(micro, MES) == 1 && behindRow.Status.StartsWith("Bloqueada"), "the reducing sync and the blocked one");
            Assert.Equal(OrderState.Cancelled, late.OrderState);
            Assert.Equal(0, Net(behind));
        }

        [Fact]
        public void AuditMarksAndClearsDivergenceButDoesNotJudgeRemoteWithoutSnapshot()
        {
            // The remote tab's row is long 1 against the leader's 2. It must still stay unmarked,
            // because no leader snapshot ever reaches it.
            Account leader = NewAccount(), local = NewAccount(), remote = NewAccount();
            Place(leader, OrderAction.Buy, 2);
            Place(local, OrderAction.Buy, 1);
            Place(remote, OrderAction.Buy, 1);
            var localRow = new FollowerRow { Account = local.Name };
            var remoteRow = Row(remote);
            var remoteTab = new InstrumentTab { Instrument = ES.FullName, Mode = TabMode.Remote, Followers = { remoteRow } };
            var engine = Engine(new AppSettings { Tabs = { LocalTab(leader, localRow), remoteTab }, AuditSeconds = 30, RelayUrl = "" });

            // The local row is built disabled and switched on just before AuditSoon, so the audit
            // has to pick up a row that was just enabled. Local 1 against leader 2 makes it
            // divergent.
            localRow.Enabled = true;
            engine.AuditSoon();
            WaitFor(() => localRow.Divergent, "the switched-on row found divergent");
            // Buying 1 more brings local to 2, equal to the leader. The mark must clear within
            // WaitFor's 8 s default, well short of the 30 s audit period set above.
            Place(local, OrderAction.Buy, 1);
            WaitFor(() => !localRow.Divergent, "divergence cleared once it matches");
            Assert.False(remoteRow.Divergent);
        }

        [Fact]
        public void LateCopyIsCancelledAndItsRestSentAtMarket()
        {
            Account leader = NewAccount(), micro = NewAccount();
            Place(leader, OrderAction.Buy, 1);
            Place(micro, OrderAction.Buy, 1, instrument: MES);
            // Cross with ConvertToMarket, using Sim.Engine's 0.5 s ConvertAfterSeconds. Ticking ES
            // to 5010 fills the leader's limit, but the MES copy at 5010 cannot fill while MES is
            // at 5000.
            Engine(LocalTab(leader, new FollowerRow { Account = micro.Name, Enabled = true, Cross = true, ConvertToMarket = true }));
            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5010);
            WaitFor(() => Copies(micro).Count == 1, "the limit copy");
            Order copy = Copies(micro)[0];

            // After the delay the engine cancels the late copy and sends the rest at market, which
            // takes micro from 1 to 0.
            ES.MarketData.Tick(5010);
            WaitFor(() => Net(micro, MES) == 0, "the rest sent at market");
            Assert.Equal(OrderState.Cancelled, copy.OrderState);
            Assert.Equal(OrderType.Market, Copies(micro).Last().OrderType);
        }

        [Fact]
        public void RefusedClosingStopIsClosedAtMarketOnceAndItsOcoTargetCancelled()
        {
            Account leader = NewAccount(), micro = NewAccount();
            // MES is moved to 4980 first. The bracket's sell stop at 4990 then sits below ES's
            // 5000 for the leader but above the MES market for the copy, so the stop copy is
            // refused.
            MES.MarketData.Tick(4980);
            Place(leader, OrderAction.Buy, 1);
            Place(micro, OrderAction.Buy, 1, instrument: MES);
            FollowerRow row = new FollowerRow { Account = micro.Name, Enabled = true, Cross = true };
            Engine(LocalTab(leader, row));

            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5020, "bracket");
            Place(leader, OrderAction.Sell, 1, OrderType.StopMarket, 4990, "bracket");
            WaitFor(() => Net(micro, MES) == 0 && Working(micro).Count == 0, "closed at market and target cancelled");
            Settle();
            // Exactly one market order means the close is not repeated. The limit copy, the stop's
            // OCO target, must be cancelled rather than left working on a flat account.
            Assert.Single(Copies(micro), o => o.OrderType == OrderType.Market);
            Assert.Equal(OrderState.Cancelled, Copies(micro).Single(o => o.OrderType == OrderType.Limit).OrderState);
            Assert.StartsWith("Stop recusado: fechada a mercado", row.Status);
        }

        [Fact]
        public void StopRefusedForAnotherReasonLeavesThePositionAndSaysItHasNoStop()
        {
            Account leader = NewAccount(), follower = NewAccount();
            Place(leader, OrderAction.Buy, 1);
            Place(follower, OrderAction.Buy, 1);
            FollowerRow row = Row(follower);
            var tab = LocalTab(leader, row);
            var engine = Engine(tab);
            Place(leader, OrderAction.Sell, 1, OrderType.StopMarket, 4990);
            WaitFor(() => Copies(follower).Count == 1, "the stop copy");

            // The rejection is fed straight into the row's executor with a margin reason instead
            // of a refused stop price.
            engine.Executor(tab, row).OnCopyRejected(follower, Copies(follower)[0], "Order rejected: insufficient margin");
            Assert.StartsWith("Stop recusado: posição sem stop", row.Status);
            Settle();
            // For this reason there is no close at market: the follower stays long 1 with its
            // single copy, and only the status reports the missing stop.
            Assert.Equal(1, Net(follower));
            Assert.Single(Copies(follower));
        }

        [Fact]
        public void DailyLossTripSwitchesTheAccountOffEverywhereClosesItAndKeepsItLockedUntilSwitchedOn()
        {
            // The same account is the follower in two tabs. Only the guarded row has the 100 loss
            // limit, but the trip must switch off both rows.
            Account leader = NewAccount(), follower = NewAccount();
            Place(follower, OrderAction.Buy, 1);
            // A resting buy limit at 4900, far below the market, which the trip must cancel.
            Order resting = Place(follower, OrderAction.Buy, 1, OrderType.Limit, 4900);
            FollowerRow guarded = new FollowerRow { Account = follower.Name, Enabled = true, RiskEnabled = true, MaxDailyLoss = 100 };
            FollowerRow elsewhere = Row(follower);
            Engine(LocalTab(leader, guarded), LocalTab(leader, elsewhere));

            // ES falls from the 5000 set in Sim's constructor to 4997 while the follower is long
            // 1, a loss the test expects to pass the 100 limit.
            ES.MarketData.Tick(4997);
            WaitFor(() => Net(follower) == 0 && !guarded.Enabled && !elsewhere.Enabled, "tripped, switched off and closed");
            Assert.Equal("Desligada: perda diária atingida", elsewhere.Status);
            Assert.Equal(OrderState.Cancelled, resting.OrderState);
            // The switch-off is saved as well: settings loaded back from this test's data folder
            // have every row disabled.
            Assert.All(SettingsStore.Load().Tabs.SelectMany(t => t.Followers), r => Assert.False(r.Enabled));

            // While the account is locked, eight orders placed by hand must each be cancelled by
            // the engine.
            List<Order> whileLocked = Enumerable.Range(0, 8).Select(_ => Place(follower, OrderAction.Buy, 1, OrderType.Limit, 4900)).ToList();
            WaitFor(() => whileLocked.All(o => o.OrderState == OrderState.Cancelled), "every new order cancelled while locked");

            // Raising the limit and switching the row back on lifts the lock, so a new order
            // placed afterwards stays Working.
            guarded.MaxDailyLoss = 1000;
            guarded.Enabled = true;
            Settle();
            Order afterRelease = Place(follower, OrderAction.Buy, 1, OrderType.Limit, 4900);
            Settle();
            Assert.Equal(OrderState.Working, afterRelease.OrderState);
        }
    }
}
