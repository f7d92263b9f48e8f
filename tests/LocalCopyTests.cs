/*
 * Checks how leader orders are copied between local accounts: scaling by ratio, reversing, capping
 * closes to the follower's position, market-only rows, cross-contract rows and OCO groups. It also
 * checks the contract name mapping and how the leader snapshot keys its positions. Positions are
 * built first and closing orders placed after, so each copy is judged against a known follower
 * position. WaitFor polls for what the engine does on its own thread.
 */
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;
using Xunit;

namespace SolsaVan.Tests
{
    public class LocalCopyTests : Sim
    {
        [Fact]
        public void ClosingLimitItsChangeAndCancelReachEachFollowerScaledAndReversed()
        {
            // Under CopyMethod.Ratio, doubled (long 4) follows at ratio 2, and reversed is short 2
            // with Reverse set.
            Account leader = NewAccount(), doubled = NewAccount(), reversed = NewAccount();
            Place(leader, OrderAction.Buy, 2);
            Place(doubled, OrderAction.Buy, 4);
            Place(reversed, OrderAction.Sell, 2);
            var tab = LocalTab(leader, new FollowerRow { Account = doubled.Name, Enabled = true, Ratio = 2 },
                new FollowerRow { Account = reversed.Name, Enabled = true, Reverse = true });
            tab.Method = CopyMethod.Ratio;
            Engine(tab);

            Order target = Place(leader, OrderAction.Sell, 2, OrderType.Limit, 5010);
            WaitFor(() => Copies(doubled).Count == 1 && Copies(reversed).Count == 1, "both copies");
            Order big = Copies(doubled)[0], flipped = Copies(reversed)[0];
            // The leader's sell limit 2 at 5010 becomes a sell limit 4 at 5010 for doubled and a
            // buy stop 2 at 5010 for reversed. The reversed copy takes the other side and turns
            // the limit into a stop at the same price.
            Assert.Equal(new object[] { OrderAction.Sell, OrderType.Limit, 4, 5010.0 }, new object[] { big.OrderAction, big.OrderType, big.Quantity, big.LimitPrice });
            Assert.Equal(new object[] { OrderAction.Buy, OrderType.StopMarket, 2, 5010.0 }, new object[] { flipped.OrderAction, flipped.OrderType, flipped.Quantity, flipped.StopPrice });

            // Moving the leader's limit to 5020 must move the limit of one copy and the stop of
            // the other. The cancel below must cancel both copies.
            target.LimitPriceChanged = 5020;
            leader.Change(new[] { target });
            WaitFor(() => big.LimitPrice == 5020 && flipped.StopPrice == 5020, "the change on both copies");

            leader.Cancel(new[] { target });
            WaitFor(() => big.OrderState == OrderState.Cancelled && flipped.OrderState == OrderState.Cancelled, "both copies cancelled");
        }

        [Fact]
        public void ClosingCopyIsCappedToThePositionAndNeverOpensTheOtherSide()
        {
            // The leader sells 3 to close. Small is long only 1, so its copy is cut to 1. Flat
            // holds nothing, so no order is sent and its row says the close was skipped, instead
            // of opening a short of 3.
            Account leader = NewAccount(), small = NewAccount(), flat = NewAccount();
            Place(leader, OrderAction.Buy, 3);
            Place(small, OrderAction.Buy, 1);
            FollowerRow flatRow = Row(flat);
            Engine(LocalTab(leader, Row(small), flatRow));

            Place(leader, OrderAction.Sell, 3, OrderType.Limit, 5010);
            WaitFor(() => Copies(small).Count == 1 && flatRow.Status.StartsWith("Fechamento ignorado"), "the capped copy and the skipped one");
            Assert.Equal(1, Copies(small)[0].Quantity);
            Assert.Empty(Copies(flat));
        }

        [Fact]
        public void MarketOnlyRowCopiesTheLeaderFillAtMarketAndNotTheWorkingOrder()
        {
            Account leader = NewAccount(), follower = NewAccount();
            Place(leader, OrderAction.Buy, 2);
            Place(follower, OrderAction.Buy, 2);
            // On a MarketOnly row the working limit is not copied; Settle gives a wrong copy time
            // to appear. Once ES reaches 5010 and fills the leader, the fill is copied as one
            // market sell that takes the follower from 2 to 0.
            Engine(LocalTab(leader, new FollowerRow { Account = follower.Name, Enabled = true, MarketOnly = true }));

            Place(leader, OrderAction.Sell, 2, OrderType.Limit, 5010);
            Settle();
            Assert.Empty(Copies(follower));
            ES.MarketData.Tick(5010);
            WaitFor(() => Net(follower) == 0, "the market copy of the fill");
            Assert.Equal(OrderType.Market, Copies(follower).Single().OrderType);
        }

        [Fact]
        public void CrossRowTradesTheTwinContract()
        {
            Account leader = NewAccount(), micro = NewAccount();
            Place(leader, OrderAction.Buy, 1);
            Place(micro, OrderAction.Buy, 1, instrument: MES);
            // With Cross set, the copy of the ES leader's order lands on the MES instrument object
            // registered in Sim.
            Engine(LocalTab(leader, new FollowerRow { Account = micro.Name, Enabled = true, Cross = true }));

            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5010);
            WaitFor(() => Copies(micro).Count == 1, "the copy on MES");
            Assert.Same(MES, Copies(micro)[0].Instrument);
        }

        [Fact]
        public void OcoCancelAtTheLeaderIsLeftToTheFollowersOwnOco()
        {
            Account leader = NewAccount(), follower = NewAccount();
            Place(leader, OrderAction.Buy, 1);
            Place(follower, OrderAction.Buy, 1);
            Engine(LocalTab(leader, Row(follower)));

            // Both bracket orders share the OCO id "bracket". Each copy gets "bracket-" plus the
            // follower's account name, so the follower's own OCO group removes its stop when the
            // target fills at 5010.
            Place(leader, OrderAction.Sell, 1, OrderType.Limit, 5010, "bracket");
            Place(leader, OrderAction.Sell, 1, OrderType.StopMarket, 4990, "bracket");
            WaitFor(() => Copies(follower).Count == 2, "target and stop copied");
            Assert.All(Copies(follower), o => Assert.Equal("bracket-" + follower.Name, o.Oco));
            ES.MarketData.Tick(5010);
            WaitFor(() => Net(follower) == 0 && Working(follower).Count == 0, "target filled and stop gone by the follower's own OCO");
        }

        [Fact]
        public void ContractNamesMapToTheirTwinAndCompareCanonically()
        {
            // ES maps to MES, and mnq maps back to NQ in any case. RTY's root maps to M2K, and ZB,
            // which has no twin, gives null.
            Assert.Equal("MES 03-27", ContractMap.Cross("ES 03-27"));
            Assert.Equal("NQ 03-27", ContractMap.Cross("mnq 03-27"));
            Assert.Equal("M2K", ContractMap.CrossRoot("RTY"));
            Assert.Null(ContractMap.Cross("ZB 03-27"));
            // Root trims and uppercases the name. Same compares these canonical forms, and two
            // empty names never count as the same contract.
            Assert.Equal("ES", ContractMap.Root(" es  03-27"));
            Assert.True(ContractMap.Same(" es  03-27 ", "ES 03-27"));
            Assert.False(ContractMap.Same("", ""));
        }

        [Fact]
        public void LeaderSnapshotIsSignedAndKeyedByCanonicalName()
        {
            // A contract registered under a lower-case, badly spaced name; the tick gives the
            // market sell a price to fill at.
            Instrument odd = Instrument.Register("nq 06-27", 20);
            odd.MarketData.Tick(18000);
            Account leader = NewAccount();
            Place(leader, OrderAction.Sell, 2, instrument: odd);
            // The snapshot keys the position by the canonical "NQ 06-27" and signs it, so a short
            // of 2 is -2.
            using (var monitor = new LeaderMonitor(leader, ev => { }))
                Assert.Equal(-2, monitor.Snapshot().Positions["NQ 06-27"]);
        }
    }
}
