// Stand-in for NinjaTrader 8's NinjaTrader.Cbi API, which can't be had here. It is not the platform's
// code: it holds only the members SolsaVan calls, and its accounts behave like a plain simulation
// account. Orders fill against the last price that MarketData.Tick set; a stop already beyond the
// market is rejected; fills net into positions with average price and realized result; OCO siblings
// are cancelled. Collections change under their own lock, and events are raised after the lock is
// released, on the calling thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// In this stub an order goes from Submitted straight to Working, or to Rejected, and then to
    /// Filled; a cancel goes straight to Cancelled; a change raises an update without changing the
    /// state, and Accepted is never used. NinjaTrader reports more steps: Accepted before Working,
    /// CancelPending and CancelSubmitted before Cancelled, and ChangePending and ChangeSubmitted
    /// around a change. This enum lacks most of those states.
    /// </summary>
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Limit, Market, StopLimit, StopMarket }
    public enum OrderEntry { Automated, Manual }
    public enum TimeInForce { Day, Gtc }
    public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangeSubmitted, Filled, Cancelled, Rejected }
    public enum MarketPosition { Flat, Long, Short }
    public enum ConnectionStatus { Connected, Disconnected }
    public enum ErrorCode { NoError, OrderRejected, UnableToChangeOrder }
    public enum AccountItem { RealizedProfitLoss }
    public enum PerformanceUnit { Currency }
    public enum Currency { UsDollar }

    public class Instrument
    {
        private static readonly Dictionary<string, Instrument> registered = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

        private Instrument(string fullName, double pointValue)
        {
            FullName = fullName;
            PointValue = pointValue;
            MarketData = new Data.MarketData(this);
        }

        public string FullName { get; private set; }
        /// <summary>Currency value of one point of one contract (stand-in only: the host sets it when it registers the contract).</summary>
        public double PointValue { get; private set; }
        public Data.MarketData MarketData { get; private set; }

        /// <summary>Stand-in only: the host makes a contract known, as the platform's instrument database does.</summary>
        public static Instrument Register(string fullName, double pointValue)
        {
            lock (registered)
            {
                Instrument instrument;
                if (!registered.TryGetValue(fullName, out instrument))
                    registered[fullName] = instrument = new Instrument(fullName, pointValue);
                return instrument;
            }
        }

        public static Instrument GetInstrument(string name) { return GetInstrument(name, false); }

        /// <summary>Null when the name is unknown; the flag the platform takes is not modelled.</summary>
        public static Instrument GetInstrument(string name, bool bypassCache)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (registered)
            {
                Instrument instrument;
                return registered.TryGetValue(name.Trim(), out instrument) ? instrument : null;
            }
        }

        public override string ToString() { return FullName; }
    }

    public class Order
    {
        internal bool Triggered;   // a stop-limit whose stop was reached works as a limit

        public string OrderId { get; internal set; }
        public string Name { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public OrderAction OrderAction { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public TimeInForce TimeInForce { get; internal set; }
        public int Quantity { get; internal set; }
        public int Filled { get; internal set; }
        public double LimitPrice { get; internal set; }
        public double StopPrice { get; internal set; }
        public string Oco { get; internal set; }
        public int QuantityChanged { get; set; }
        public double LimitPriceChanged { get; set; }
        public double StopPriceChanged { get; set; }

        public static bool IsTerminalState(OrderState state)
        {
            return state == OrderState.Filled || state == OrderState.Cancelled || state == OrderState.Rejected;
        }

        internal bool IsBuy { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
    }

    public class Position
    {
        internal Position(Instrument instrument) { Instrument = instrument; }

        public Instrument Instrument { get; private set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
        public double AveragePrice { get; internal set; }

        internal int Signed { get { return MarketPosition == MarketPosition.Long ? Quantity : MarketPosition == MarketPosition.Short ? -Quantity : 0; } }

        public double GetUnrealizedProfitLoss(PerformanceUnit unit, double price)
        {
            // The unit argument is ignored in this stub, so the result is always currency.
            // NinjaTrader also gives the result in the other performance units, such as points,
            // ticks or percent, when one of those is asked for.
            return (price - AveragePrice) * Signed * Instrument.PointValue;
        }
    }

    public class Execution
    {
        public string ExecutionId { get; internal set; }
        public Order Order { get; internal set; }
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public int Quantity { get; internal set; }
        public double Price { get; internal set; }
        public DateTime Time { get; internal set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public ErrorCode Error { get; internal set; }
        public string Comment { get; internal set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; internal set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; internal set; }
    }

    public class Account
    {
        /// <summary>Every account the host made; lock it while reading.</summary>
        public static readonly List<Account> All = new List<Account>();

        private double realized;

        /// <summary>Stand-in only: the host makes an account, connected, and lists it in All.</summary>
        public Account(string name)
        {
            Name = name;
            ConnectionStatus = ConnectionStatus.Connected;
            lock (All) All.Add(this);
        }

        public string Name { get; private set; }
        /// <summary>The host connects or disconnects the account by setting it.</summary>
        public ConnectionStatus ConnectionStatus { get; set; }
        /// <summary>
        /// In this stub the denomination is always US dollars, whatever the account. NinjaTrader
        /// gives the account's own currency.
        /// </summary>
        public Currency Denomination { get { return Currency.UsDollar; } }
        public List<Position> Positions { get; } = new List<Position>();
        public List<Order> Orders { get; } = new List<Order>();

        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;

        public double Get(AccountItem item, Currency currency)
        {
            // Both arguments are ignored in this stub, and the realized result is always returned.
            // NinjaTrader returns the account item that was asked for, in the currency that was
            // asked for.
            lock (Positions) return realized;
        }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType type, OrderEntry entry, TimeInForce timeInForce,
            int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
        {
            return new Order
            {
                Instrument = instrument, OrderAction = action, OrderType = type, TimeInForce = timeInForce, OrderState = OrderState.Initialized,
                Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco ?? "", Name = name ?? "",
                QuantityChanged = quantity, LimitPriceChanged = limitPrice, StopPriceChanged = stopPrice
            };
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                lock (Orders)
                {
                    order.OrderId = Guid.NewGuid().ToString("N");
                    order.OrderState = OrderState.Submitted;
                    Orders.Add(order);
                }
                RaiseOrder(order, ErrorCode.NoError, "");
                // An order cancelled on its Submitted update stays cancelled: it moves on only while still Submitted.
                string refusal = StopRefusal(order);
                lock (Orders)
                {
                    if (order.OrderState != OrderState.Submitted) continue;
                    order.OrderState = refusal != null ? OrderState.Rejected : OrderState.Working;
                }
                if (refusal != null)
                {
                    RaiseOrder(order, ErrorCode.OrderRejected, refusal);
                    continue;
                }
                RaiseOrder(order, ErrorCode.NoError, "");
                FillIfReached(order);
            }
        }

        public void Change(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                lock (Orders)
                {
                    if (Order.IsTerminalState(order.OrderState)) continue;
                    order.Quantity = order.QuantityChanged;
                    order.LimitPrice = order.LimitPriceChanged;
                    order.StopPrice = order.StopPriceChanged;
                }
                RaiseOrder(order, ErrorCode.NoError, "");
                FillIfReached(order);
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (Order order in orders.ToList())
            {
                lock (Orders)
                {
                    if (Order.IsTerminalState(order.OrderState)) continue;
                    order.OrderState = OrderState.Cancelled;
                }
                RaiseOrder(order, ErrorCode.NoError, "");
                CancelOco(order);
            }
        }

        /// <summary>Cancels the working orders on those contracts and closes their positions at market.</summary>
        public void Flatten(IEnumerable<Instrument> instruments)
        {
            foreach (Instrument instrument in instruments.ToList())
            {
                List<Order> working;
                lock (Orders) working = Orders.Where(o => o.Instrument == instrument && !Order.IsTerminalState(o.OrderState)).ToList();
                Cancel(working);
                Position position;
                lock (Positions) position = Positions.FirstOrDefault(p => p.Instrument == instrument && p.MarketPosition != MarketPosition.Flat);
                if (position == null) continue;
                Submit(new[] { CreateOrder(instrument, position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy,
                    OrderType.Market, OrderEntry.Automated, TimeInForce.Day, position.Quantity, 0, 0, "", "Close", Core.Globals.MaxDate, null) });
            }
        }

        /// <summary>Called by MarketData.Tick: fills, on every account, the working orders that the price reaches.</summary>
        internal static void PriceReached(Instrument instrument)
        {
            List<Account> accounts;
            lock (All) accounts = All.ToList();
            foreach (Account account in accounts)
            {
                List<Order> working;
                lock (account.Orders) working = account.Orders.Where(o => o.Instrument == instrument && !Order.IsTerminalState(o.OrderState)).ToList();
                foreach (Order order in working) account.FillIfReached(order);
            }
        }

        // The platform refuses a buy stop under the market and a sell stop over it.
        private static string StopRefusal(Order order)
        {
            var last = order.Instrument.MarketData.Last;
            if (last == null || (order.OrderType != OrderType.StopMarket && order.OrderType != OrderType.StopLimit)) return null;
            if (order.IsBuy && order.StopPrice < last.Price) return "Buy stop or buy stop limit orders can't be placed below the market.";
            if (!order.IsBuy && order.StopPrice > last.Price) return "Sell stop or sell stop limit orders can't be placed above the market.";
            return null;
        }

        private void FillIfReached(Order order)
        {
            var last = order.Instrument.MarketData.Last;
            if (last == null) return;
            double price = last.Price;
            lock (Orders)
            {
                if (order.OrderState != OrderState.Working || !Reached(order, price)) return;
                order.OrderState = OrderState.Filled;
                order.Filled = order.Quantity;
            }
            RaiseOrder(order, ErrorCode.NoError, "");
            var execution = new Execution
            {
                ExecutionId = Guid.NewGuid().ToString("N"), Order = order, Account = this, Instrument = order.Instrument,
                Quantity = order.Quantity, Price = price, Time = Core.Globals.Now
            };
            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = execution });
            Position position = Net(order.Instrument, order.IsBuy ? order.Quantity : -order.Quantity, price);
            PositionUpdate?.Invoke(this, new PositionEventArgs { Position = position });
            CancelOco(order);
        }

        private static bool Reached(Order order, double price)
        {
            bool limitOk = order.IsBuy ? price <= order.LimitPrice : price >= order.LimitPrice;
            bool stopOk = order.IsBuy ? price >= order.StopPrice : price <= order.StopPrice;
            switch (order.OrderType)
            {
                case OrderType.Market: return true;
                case OrderType.Limit: return limitOk;
                case OrderType.StopMarket: return stopOk;
                default:
                    order.Triggered |= stopOk;
                    return order.Triggered && limitOk;
            }
        }

        // Nets a fill into the contract's position: the average price of what adds, the realized result of what closes.
        private Position Net(Instrument instrument, int signedQuantity, double price)
        {
            lock (Positions)
            {
                Position position = Positions.FirstOrDefault(p => p.Instrument == instrument);
                if (position == null) Positions.Add(position = new Position(instrument));
                int before = position.Signed, after = before + signedQuantity;
                if (before != 0 && Math.Sign(before) != Math.Sign(signedQuantity))
                    realized += (price - position.AveragePrice) * Math.Sign(before) * Math.Min(Math.Abs(before), Math.Abs(signedQuantity)) * instrument.PointValue;
                if (before == 0 || Math.Sign(after) != Math.Sign(before))
                    position.AveragePrice = after == 0 ? 0 : price;
                else if (Math.Abs(after) > Math.Abs(before))
                    position.AveragePrice = (position.AveragePrice * Math.Abs(before) + price * Math.Abs(signedQuantity)) / Math.Abs(after);
                position.Quantity = Math.Abs(after);
                position.MarketPosition = after > 0 ? MarketPosition.Long : after < 0 ? MarketPosition.Short : MarketPosition.Flat;
                if (after == 0) Positions.Remove(position);
                return position;
            }
        }

        private void CancelOco(Order order)
        {
            if (string.IsNullOrEmpty(order.Oco)) return;
            List<Order> siblings;
            lock (Orders) siblings = Orders.Where(o => o != order && o.Oco == order.Oco && !Order.IsTerminalState(o.OrderState)).ToList();
            Cancel(siblings);
        }

        private void RaiseOrder(Order order, ErrorCode error, string comment)
        {
            OrderUpdate?.Invoke(this, new OrderEventArgs { Order = order, OrderState = order.OrderState, Error = error, Comment = comment });
        }
    }
}
