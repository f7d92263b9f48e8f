/*
 * Watches one leader account and turns what the trader does there into OrderEvents, on every
 * contract (the engine keeps the ones on a tab's contract): New the first time an order is seen on
 * its way to the market, Change when a known working order's quantity or prices move, Cancel when a
 * known order is cancelled or rejected, and Fill for each execution. Closing says whether the order
 * or fill goes against the leader's net position as it stood before it. FlattenWithoutCopy flattens
 * the leader without any of that flatten's own orders becoming events. Dispose unhooks the account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	internal sealed class LeaderMonitor : IDisposable
	{
		private readonly Account account;
		private readonly Action<OrderEvent> onEvent;
		private readonly object gate = new object();
		/// <summary>Working leader orders already reported, by OrderId, with the quantity and prices last reported.</summary>
		private readonly Dictionary<string, OrderEvent> known = new Dictionary<string, OrderEvent>();
		/// <summary>Orders of a FlattenWithoutCopy: their updates and fills are never reported.</summary>
		private readonly HashSet<string> silenced = new HashSet<string>();
		/// <summary>The contract a FlattenWithoutCopy is flattening right now; orders first seen on it then are its own.</summary>
		private Instrument flattening;

		public LeaderMonitor(Account leader, Action<OrderEvent> onEvent)
		{
			account = leader;
			this.onEvent = onEvent;
			account.OrderUpdate += OnOrderUpdate;
			account.ExecutionUpdate += OnExecutionUpdate;
		}

		public void Dispose()
		{
			account.OrderUpdate -= OnOrderUpdate;
			account.ExecutionUpdate -= OnExecutionUpdate;
		}

		/// <summary>The leader's signed net position per contract, keyed by canonical name.</summary>
		public PositionSnapshot Snapshot()
		{
			var snapshot = new PositionSnapshot { TimeUnixMs = Time.NowMs() };
			lock (account.Positions)
				foreach (Position p in account.Positions.Where(ReplicationEngine.CountsInExposure))
					snapshot.Positions[ContractMap.Canonical(p.Instrument.FullName)] = Signed(p);
			return snapshot;
		}

		/// <summary>Flattens the leader on this contract; the followers are flattened by the caller, not by copies.</summary>
		public void FlattenWithoutCopy(Instrument instrument)
		{
			lock (gate)
			{
				flattening = instrument;
				lock (account.Orders)
					foreach (Order o in account.Orders.Where(o => o.Instrument == instrument && !Order.IsTerminalState(o.OrderState)))
						silenced.Add(o.OrderId);
			}
			try { account.Flatten(new[] { instrument }); }
			finally { lock (gate) flattening = null; }
		}

		public static void LogRejected(string prefix, Order order, OrderEventArgs e)
		{
			Log.Warn(prefix + order.OrderAction + " " + order.OrderType + " " + order.Instrument.FullName + " x" + order.Quantity
				+ " (" + order.Name + "): " + RejectReason(e));
		}

		/// <summary>The platform's comment on the refusal, else its error code.</summary>
		public static string RejectReason(OrderEventArgs e)
		{
			return string.IsNullOrEmpty(e.Comment) ? e.Error.ToString() : e.Comment;
		}

		private void OnOrderUpdate(object sender, OrderEventArgs e)
		{
			Order order = e.Order;
			OrderEvent ev = null;
			lock (gate)
			{
				if (silenced.Contains(order.OrderId)) return;
				OrderEvent last;
				if (!known.TryGetValue(order.OrderId, out last))
				{
					if (flattening != null && order.Instrument == flattening) { silenced.Add(order.OrderId); return; }
					bool onItsWay = e.OrderState == OrderState.Submitted || e.OrderState == OrderState.Accepted || e.OrderState == OrderState.Working;
					if (!onItsWay || order.Filled > 0) return;
					ev = Describe(OrderEventType.New, order.OrderId, order, order.Quantity);
					known[order.OrderId] = ev;
				}
				else if (e.OrderState == OrderState.Cancelled || e.OrderState == OrderState.Rejected)
				{
					known.Remove(order.OrderId);
					ev = Describe(OrderEventType.Cancel, order.OrderId, order, order.Quantity);
				}
				else if (Order.IsTerminalState(e.OrderState))
					known.Remove(order.OrderId);
				else if (order.Quantity != last.Quantity || order.LimitPrice != last.LimitPrice || order.StopPrice != last.StopPrice)
				{
					ev = Describe(OrderEventType.Change, order.OrderId, order, order.Quantity);
					ev.Closing = last.Closing;
					known[order.OrderId] = ev;
				}
			}
			if (ev != null) onEvent(ev);
		}

		private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
		{
			Execution execution = e.Execution;
			if (execution == null || execution.Order == null) return;
			lock (gate) if (silenced.Contains(execution.Order.OrderId)) return;
			onEvent(Describe(OrderEventType.Fill, execution.Order.OrderId + ":" + execution.ExecutionId, execution.Order, execution.Quantity));
		}

		private OrderEvent Describe(OrderEventType type, string id, Order order, int quantity)
		{
			return new OrderEvent
			{
				Type = type, LeaderOrderId = id, Instrument = order.Instrument.FullName, Action = order.OrderAction.ToString(),
				OrderType = order.OrderType.ToString(), TimeInForce = order.TimeInForce.ToString(), Quantity = quantity,
				LimitPrice = order.LimitPrice, StopPrice = order.StopPrice, Oco = order.Oco, Name = order.Name,
				Closing = Closes(order), TimeUnixMs = Time.NowMs()
			};
		}

		// A sell while long or a buy while short goes against the position as it stands now.
		private bool Closes(Order order)
		{
			int net;
			lock (account.Positions)
				net = account.Positions.Where(p => p.Instrument == order.Instrument).Select(Signed).FirstOrDefault();
			return FollowerExecutor.IsBuy(order.OrderAction) ? net < 0 : net > 0;
		}

		private static int Signed(Position p)
		{
			return p.MarketPosition == MarketPosition.Long ? p.Quantity : p.MarketPosition == MarketPosition.Short ? -p.Quantity : 0;
		}
	}
}
