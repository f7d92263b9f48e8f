/*
 * The last traded price of each contract that the daily-loss check and the live grid value positions
 * with. Watch subscribes a contract once; the risk timer, the worker and the UI read it at once.
 */
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	internal static class LivePrices
	{
		private static readonly object Gate = new object();
		private static readonly Dictionary<Instrument, System.EventHandler<MarketDataEventArgs>> Handlers = new Dictionary<Instrument, System.EventHandler<MarketDataEventArgs>>();
		private static readonly Dictionary<Instrument, MarketDataEventArgs> Last = new Dictionary<Instrument, MarketDataEventArgs>();

		/// <summary>Subscribes to the contract's last price, once; the price the platform already has counts at once.</summary>
		public static void Watch(Instrument instrument)
		{
			if (instrument == null) return;
			lock (Gate)
			{
				if (Handlers.ContainsKey(instrument)) return;
				System.EventHandler<MarketDataEventArgs> handler = (sender, e) =>
				{
					if (e.MarketDataType != MarketDataType.Last) return;
					lock (Gate) if (Handlers.ContainsKey(instrument)) Last[instrument] = e;
				};
				Handlers[instrument] = handler;
				if (instrument.MarketData.Last != null) Last[instrument] = instrument.MarketData.Last;
				instrument.MarketData.Update += handler;
			}
		}

		/// <summary>The latest last price and its age in seconds; false while no price came yet.</summary>
		public static bool TryGet(Instrument instrument, out double price, out double ageSeconds)
		{
			MarketDataEventArgs tick = null;
			if (instrument != null) lock (Gate) Last.TryGetValue(instrument, out tick);
			price = tick == null ? 0 : tick.Price;
			ageSeconds = tick == null ? 0 : (Core.Globals.Now - tick.Time).TotalSeconds;
			return tick != null;
		}

		public static void Clear()
		{
			lock (Gate)
			{
				foreach (var watched in Handlers) watched.Key.MarketData.Update -= watched.Value;
				Handlers.Clear();
				Last.Clear();
			}
		}
	}
}
