// Stand-in for NinjaTrader 8's NinjaTrader.Data API, which can't be had here: the market data of a
// contract, fed by the host through Tick. Not the platform's code; only the members SolsaVan calls.
using System;

namespace NinjaTrader.Data
{
    public enum MarketDataType { Last, Ask, Bid }

    public class MarketDataEventArgs : EventArgs
    {
        internal MarketDataEventArgs(MarketDataType type, double price, DateTime time) { MarketDataType = type; Price = price; Time = time; }

        public MarketDataType MarketDataType { get; private set; }
        public double Price { get; private set; }
        public DateTime Time { get; private set; }
    }

    public class MarketData
    {
        private readonly Cbi.Instrument instrument;

        internal MarketData(Cbi.Instrument instrument) { this.instrument = instrument; }

        public MarketDataEventArgs Last { get; private set; }
        public MarketDataEventArgs Ask { get; private set; }
        public MarketDataEventArgs Bid { get; private set; }

        public event EventHandler<MarketDataEventArgs> Update;

        /// <summary>Stand-in only: a trade at this price (last, ask and bid alike), raised as an update, that then fills
        /// the working orders it reaches on every account.</summary>
        public void Tick(double price)
        {
            DateTime time = Core.Globals.Now;
            Ask = new MarketDataEventArgs(MarketDataType.Ask, price, time);
            Bid = new MarketDataEventArgs(MarketDataType.Bid, price, time);
            Last = new MarketDataEventArgs(MarketDataType.Last, price, time);
            Update?.Invoke(this, Last);
            Cbi.Account.PriceReached(instrument);
        }
    }
}
