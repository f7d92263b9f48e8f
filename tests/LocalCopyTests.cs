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
            Assert.Equal(new object[] { OrderAction.Sell, OrderType.Limit, 4, 5010.0 }, new object[] { big.OrderAction, big.OrderType, big.Quantity, big.LimitPrice });
            Assert.Equal(new object[] { OrderAction.Buy, OrderType.StopMarket, 2, 5010.0 }, new object[] { flipped.OrderAction, flipped.OrderType, flipped.Quantity, flipped.StopPrice });

            target.LimitPriceChanged = 5020;
            leader.Change(new[] { target });
            WaitFor(() => big.LimitPrice == 5020 && flipped.StopPrice == 5020, "the change on both copies");

            leader.Cancel(new[] { target });
            WaitFor(() => big.OrderState == OrderState.Cancelled && flipped.OrderState == OrderState.Cancelled, "both copies cancelled");
        }
    }
}
