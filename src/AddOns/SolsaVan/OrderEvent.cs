/*
 * What travels from a leader to its followers: one leader action (OrderEvent) or the leader's net
 * position per contract (PositionSnapshot). Both go through the relay as JSON, so they keep public
 * setters and a parameterless constructor for JavaScriptSerializer; Json holds the one serializer
 * the add-on uses, Time the clock the messages are stamped with, Product the host version the relay
 * is told.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	public class OrderEvent
	{
		public OrderEventType Type { get; set; }
		/// <summary>The leader order's id; a fill's is "orderId:executionId", and the relay prefixes the sender's ID.</summary>
		public string LeaderOrderId { get; set; }
		public string Instrument { get; set; }
		/// <summary>OrderAction, OrderType and TimeInForce by their enum names.</summary>
		public string Action { get; set; }
		public string OrderType { get; set; }
		public string TimeInForce { get; set; }
		public int Quantity { get; set; }
		public double LimitPrice { get; set; }
		public double StopPrice { get; set; }
		public string Oco { get; set; }
		public string Name { get; set; }
		/// <summary>True when the order or fill goes against the leader's position as it stood before it.</summary>
		public bool Closing { get; set; }
		public long TimeUnixMs { get; set; }

		public override string ToString()
		{
			if (Type == OrderEventType.Flatten) return Type + " " + Instrument;
			return Type + " " + Action + " " + OrderType + " " + Instrument + " x" + Quantity
				+ (LimitPrice != 0 ? " L=" + LimitPrice : "") + (StopPrice != 0 ? " S=" + StopPrice : "")
				+ (string.IsNullOrEmpty(Oco) ? "" : " OCO " + Oco) + (Closing ? " (fechamento)" : "") + " #" + LeaderOrderId;
		}
	}

	public class PositionSnapshot
	{
		/// <summary>Signed net quantity per contract: long positive, short negative.</summary>
		public Dictionary<string, int> Positions { get; set; } = new Dictionary<string, int>();
		public long TimeUnixMs { get; set; }
	}

	internal static class Json
	{
		public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
	}

	internal static class Time
	{
		public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
	}

	internal static class Product
	{
		/// <summary>The host's version, as its core assembly states it.</summary>
		public static readonly string NinjaTraderVersion = typeof(NinjaTrader.Cbi.Account).Assembly.GetName().Version.ToString();
	}
}
