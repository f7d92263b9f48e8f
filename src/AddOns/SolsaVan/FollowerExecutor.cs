/*
 * Replays one leader account's order events onto one follower account: Apply filters each event
 * (enabled, market-only mode, licence, connection) and dispatches it to Submit, Change, Cancel,
 * MarketFill or Flatten. Every follower copy is named with the "RK:" prefix and kept in
 * per-leader-order maps (copy, leader quantity, leader fills, full-fill time, OCO group, closing
 * flag), and Forget always clears these maps together. A closing copy is limited to what the
 * account can really close; when the account has no position yet, the event is parked and replayed
 * by RetryPendingCloses. ConvertLateCopies and RetryPendingCloses must be called repeatedly: the
 * first cancels copies whose leader filled long ago and, on a later call, re-sends the remainder
 * at market; the second also closes at market the positions whose closing stop was rejected
 * through OnCopyRejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
    /// <summary>
    /// Holds all copy bookkeeping for one follower row; every map is keyed by the leader's order
    /// id, and nothing in this class locks those maps.
    /// </summary>
    internal sealed class FollowerExecutor
    {
        private readonly InstrumentTab tab;
        private readonly FollowerRow row;
        /// <summary>
        /// Leader order id to the follower copy; a present key is what makes Submit ignore a
        /// repeated New event.
        /// </summary>
        private readonly Dictionary<string, Order> copies = new Dictionary<string, Order>();
        /// <summary>
        /// Leader ids of fills already copied at market; ForgetCopies and Forget leave it intact,
        /// so a repeated fill id stays ignored.
        /// </summary>
        private readonly HashSet<string> seenFills = new HashSet<string>();
        /// <summary>
        /// The leader's ordered quantity, unscaled, because it is compared against leaderFilled,
        /// which also holds leader units.
        /// </summary>
        private readonly Dictionary<string, int> leaderQty = new Dictionary<string, int>();
		/// <summary>
		/// Summed leader fill quantities, keyed by the part of the fill id before its last colon
		/// (see NoteLeaderFill).
		/// </summary>
		private readonly Dictionary<string, int> leaderFilled = new Dictionary<string, int>();
		/// <summary>
		/// Full fill ids already added to leaderFilled, so a fill reported twice is counted once.
		/// </summary>
		private readonly HashSet<string> notedFills = new HashSet<string>();
		/// <summary>
		/// UTC time at which the leader order became fully filled; ConvertLateCopies measures
		/// lateness from here.
		/// </summary>
		private readonly Dictionary<string, DateTime> leaderFilledAt = new Dictionary<string, DateTime>();
		/// <summary>
		/// Copies that ConvertLateCopies has asked to cancel and that still await a terminal state
		/// before the remainder goes out at market.
		/// </summary>
		private readonly Dictionary<string, Order> converting = new Dictionary<string, Order>();
		/// <summary>
		/// Leader id to the leader's own OCO string (without the account suffix used on the
		/// follower order).
		/// </summary>
		private readonly Dictionary<string, string> ocoOf = new Dictionary<string, string>();
		/// <summary>
		/// Closing events held back because the account had no position, or too little, when they
		/// arrived.
		/// </summary>
		private readonly List<OrderEvent> pendingCloses = new List<OrderEvent>();
		/// <summary>
		/// UTC time at which a parked closing event started waiting; CanClose and WaitForEntry
		/// share it.
		/// </summary>
		private readonly Dictionary<string, DateTime> waitingSince = new Dictionary<string, DateTime>();
		/// <summary>
		/// How long a sent order still counts as a "recent entry" in SentEntryRecently.
		/// </summary>
		private const double EntryGraceSeconds = 5;
		/// <summary>
		/// Longest wait for a position to appear when the account has none to close.
		/// </summary>
		private const double CloseWaitSeconds = 3;
		/// <summary>
		/// Shorter wait used when the account already has part of the position to close.
		/// </summary>
		private const double ShortCloseWaitSeconds = 1;
		/// <summary>
		/// Older market data ticks are not trusted to confirm that a stop price was passed.
		/// </summary>
		private const double MarketDataMaxAgeSeconds = 10;
		/// <summary>
		/// Every order sent through Send, with its UTC send time, pruned to EntryGraceSeconds on
		/// each read.
		/// </summary>
		private readonly List<KeyValuePair<Order, DateTime>> recentSends = new List<KeyValuePair<Order, DateTime>>();
		/// <summary>
		/// Leader ids whose copy is a closing order; only these get the quantity cap in Change and
		/// the market fallback in OnCopyRejected.
		/// </summary>
		private readonly HashSet<string> closing = new HashSet<string>();
		/// <summary>
		/// Rejected closing stops whose market close could not be sent yet.
		/// </summary>
		private readonly List<RejectedStop> rejectedStops = new List<RejectedStop>();
		/// <summary>
		/// Suffix of the market close sent for a rejected stop; ClosableQuantity recognises it by
		/// this name.
		/// </summary>
		private const string RejectedStopCloseName = "StopRecusado";

        public FollowerExecutor(InstrumentTab tab, FollowerRow row)
        {
            this.tab = tab;
            this.row = row;
        }

        public FollowerRow Row { get { return row; } }

        public static Account FindAccount(string name)
        {
            // The lock guards the platform's shared account list while it is searched; null is
            // returned when no account has that name.
            lock (Account.All)
                return Account.All.FirstOrDefault(a => a.Name == name);
        }

        public void Apply(OrderEvent ev)
        {
            if (!row.Enabled) return;
            // Leader fills are counted before the market-only filter, so SiblingFilled and
            // ConvertLateCopies have fill totals even when only orders are copied.
            if (ev.Type == OrderEventType.Fill)
                NoteLeaderFill(ev);
            // Fill events pass only in market-only mode; every other event passes only outside it,
            // and Flatten passes in both. Example: MarketOnly=false with a Fill gives !false =
            // true, so it returns; MarketOnly=true with New gives true, so it returns.
            if (ev.Type == OrderEventType.Fill ? !row.MarketOnly : row.MarketOnly && ev.Type != OrderEventType.Flatten)
                return;
            // Only opening events are blocked by the licence; closing events still go out so a
            // position can always be reduced.
            if ((ev.Type == OrderEventType.New || ev.Type == OrderEventType.Fill) && !ev.Closing && !Licensing.CanOpen)
            {
                row.Status = "Bloqueada: " + LicenseMessage();
                Log.Warn(row.Account + ": cópia não enviada, licença " + Licensing.Status + ": " + ev);
                return;
            }
            Account account = FindAccount(row.Account);
            if (account == null || account.ConnectionStatus != ConnectionStatus.Connected)
            {
                row.Status = "Desconectada";
                Log.Warn(row.Account + ": desconectada, evento ignorado: " + ev);
                return;
            }
            // Any exception from a handler, including Enum.Parse on an unknown name, ends up in
            // the row status and the log instead of reaching the caller.
            try
            {
                switch (ev.Type)
                {
                    case OrderEventType.New: Submit(account, ev); break;
                    case OrderEventType.Change: Change(account, ev); break;
                    case OrderEventType.Cancel: Cancel(account, ev); break;
                    case OrderEventType.Fill: MarketFill(account, ev); break;
                    case OrderEventType.Flatten: Flatten(account); break;
                }
            }
            catch (Exception ex)
            {
                row.Status = "Erro: " + ex.Message;
                Log.Error(row.Account + ": " + ev.Type + " falhou: " + ex.Message);
            }
        }

        public Instrument MapInstrument(string leaderInstrument)
        {
            // With Cross set, the leader's instrument name is mapped through ContractMap.Cross;
            // callers treat a null result as an unknown instrument.
            string name = row.Cross ? ContractMap.Cross(leaderInstrument) : leaderInstrument;
            return Instrument.GetInstrument(name, false);
        }

        public int ScaleQuantity(int leaderQuantity)
        {
            if (tab.Method == CopyMethod.ExactQuantity) return leaderQuantity;
            // The ratio scales the quantity with halves rounded away from zero, and the result is
            // at least 1. Example: 3 × 0.5 = 1.5 gives 2; 1 × 0.2 = 0.2 rounds to 0, which is
            // raised to 1.
            return Math.Max(1, (int)Math.Round(leaderQuantity * row.Ratio, MidpointRounding.AwayFromZero));
        }

        private void Submit(Account account, OrderEvent ev)
        {
            // RetryPendingCloses empties pendingCloses before it replays, so this check does not
            // block the replay itself.
            if (copies.ContainsKey(ev.LeaderOrderId)
                || pendingCloses.Any(p => p.LeaderOrderId == ev.LeaderOrderId)) return;
            Instrument instrument = MapInstrument(ev.Instrument);
            if (instrument == null)
            {
                row.Status = "Instrumento inválido";
                Log.Error(row.Account + ": instrumento não encontrado para " + ev.Instrument);
                return;
            }
            OrderAction action = Parse<OrderAction>(ev.Action);
            OrderType type = Parse<OrderType>(ev.OrderType);
            double limit = ev.LimitPrice, stop = ev.StopPrice;
            // In reverse mode, order types that Reverse cannot map are dropped rather than sent
            // unreversed.
            if (row.Reverse && !Reverse(ref action, ref type, ref limit, ref stop))
            {
                Log.Warn(row.Account + ": tipo " + type + " não suportado no modo inverso; ordem ignorada.");
                return;
            }
			// CanClose returns false both when the event was parked for a retry and when it was
			// dropped.
			if (ev.Closing && !CanClose(account, instrument, IsBuy(action), ev))
				return;
			int execQty = ev.Closing ? LimitClose(account, instrument, IsBuy(action), ev) : ScaleQuantity(ev.Quantity);

            // The account name is appended to the OCO id, so each follower's group is separate
            // from the leader's and from other followers'.
            string oco = string.IsNullOrEmpty(ev.Oco) ? "" : ev.Oco + "-" + row.Account;
            Order order = account.CreateOrder(instrument, action, type, OrderEntry.Automated,
                Parse<TimeInForce>(ev.TimeInForce), execQty, limit, stop, oco,
                CopyName(ev.Name), Core.Globals.MaxDate, null);
			// The copy is registered before Send, so callbacks raised while Submit runs can
			// already find it.
			copies[ev.LeaderOrderId] = order;
			leaderQty[ev.LeaderOrderId] = ev.Quantity;
			if (ev.Closing) closing.Add(ev.LeaderOrderId);
			if (!string.IsNullOrEmpty(ev.Oco)) ocoOf[ev.LeaderOrderId] = ev.Oco;
			int nFilled;
			// Starting the clock now, instead of at the leader's fill time, gives the new copy a
			// full conversion window.
			if (leaderFilled.TryGetValue(ev.LeaderOrderId, out nFilled) && nFilled >= ev.Quantity && !leaderFilledAt.ContainsKey(ev.LeaderOrderId))
				leaderFilledAt[ev.LeaderOrderId] = DateTime.UtcNow; // o preenchimento da líder chegou antes que a cópia fosse criada
            Send(account, order);
            Ok();
            Log.Info(row.Account + ": enviada " + action + " " + type + " " + instrument.FullName + " x" + order.Quantity);
        }

        private void Change(Account account, OrderEvent ev)
        {
			// A parked closing event is updated in place and nothing is sent; the replay in
			// RetryPendingCloses uses the new values.
			OrderEvent pending = pendingCloses.FirstOrDefault(p => p.LeaderOrderId == ev.LeaderOrderId);
			if (pending != null)
			{
				pending.OrderType = ev.OrderType;
				pending.Quantity = ev.Quantity;
				pending.LimitPrice = ev.LimitPrice;
				pending.StopPrice = ev.StopPrice;
				return;
			}
            Order order;
            if (!copies.TryGetValue(ev.LeaderOrderId, out order) || Order.IsTerminalState(order.OrderState)) return;
            OrderAction action = order.OrderAction;
            OrderType type = Parse<OrderType>(ev.OrderType);
            double limit = ev.LimitPrice, stop = ev.StopPrice;
            // Only the prices from Reverse are used here: a leader limit price becomes the copy's
            // stop price and the other way round, as in Submit.
            if (row.Reverse) Reverse(ref action, ref type, ref limit, ref stop);
			leaderQty[ev.LeaderOrderId] = ev.Quantity;
			int target = ScaleQuantity(ev.Quantity);
			// Example: a closing copy of 2 with 0 filled; the leader raises to 4 (scaled 4) while
			// the account can close 3, so min(4, max(2, 3 + 0)) = 3. The max keeps the cap from
			// ever going below the copy's current size.
			if (closing.Contains(ev.LeaderOrderId)) // o tamanho do fechamento não pode subir enquanto a posição é a mesma
				target = Math.Min(target, Math.Max(order.Quantity, ClosableQuantity(account, order.Instrument, IsBuy(order.OrderAction)) + order.Filled));
			order.QuantityChanged = target;
            order.LimitPriceChanged = limit; // transmite L e S alterados da líder
            order.StopPriceChanged = stop;
            account.Change(new[] { order });
            Ok();
            Log.Info(row.Account + ": alterada " + order.Instrument.FullName + " L=" + limit + " S=" + stop + " x" + order.QuantityChanged);
        }

        private void Cancel(Account account, OrderEvent ev)
        {
			if (pendingCloses.RemoveAll(p => p.LeaderOrderId == ev.LeaderOrderId) > 0) // estava em espera e nunca foi enviada
			{
				waitingSince.Remove(ev.LeaderOrderId);
				Log.Info(row.Account + ": fechamento em espera descartado, a líder cancelou: " + ev);
				return;
			}
            Order order;
            if (!copies.TryGetValue(ev.LeaderOrderId, out order)) return;
            // This must run before Forget, because SiblingFilled looks up this id in ocoOf and
            // Forget removes it.
            bool ocoCancel = SiblingFilled(ev.LeaderOrderId); // stop cancelado na líder pelo OCO, não pelo trader
            // The copy is forgotten in both branches, so a later event for this id finds nothing
            // to act on.
            Forget(ev.LeaderOrderId);
            if (ocoCancel)
            {
                // O cancelamento de OCO na conta seguidora é gerado PELO OCO da própria conta;
                // adiantar um Cancel nosso faz a corretora rejeitar a ordem real OCO inteira.
                if (!Order.IsTerminalState(order.OrderState))
                    Log.Info(row.Account + ": cancelamento por OCO da líder não copiado; a ordem sai pelo OCO da própria conta: " + ev);
                return;
            }
			if (!Order.IsTerminalState(order.OrderState))
			{
				account.Cancel(new[] { order });
				Log.Info(row.Account + ": cancelada " + order.Instrument.FullName);
			}
        }

        private void MarketFill(Account account, OrderEvent ev)
        {
            // Deduplication is per leader order id, so only one market copy is sent per leader
            // order.
            if (!seenFills.Add(ev.LeaderOrderId)) return; // preenchimento duplicado
            Instrument instrument = MapInstrument(ev.Instrument);
            if (instrument == null) return;
            // Any action other than "Buy" or "BuyToCover" is taken as a sell.
            bool buys = ev.Action == "Buy" || ev.Action == "BuyToCover";
            if (row.Reverse) buys = !buys;
			if (ev.Closing && !CanClose(account, instrument, buys, ev))
			{
				// Only a parked event is released for reprocessing; a fill that CanClose dropped
				// outright stays marked as seen.
				if (waitingSince.ContainsKey(ev.LeaderOrderId)) seenFills.Remove(ev.LeaderOrderId); // reprocessa quando a entrada aparecer
				return;
			}
            // The fill is copied as a market order and is not tracked in copies, so no later
            // Change or Cancel reaches it.
            Order order = account.CreateOrder(instrument,
                buys ? OrderAction.Buy : OrderAction.Sell, OrderType.Market, OrderEntry.Automated,
                TimeInForce.Day, ev.Closing ? LimitClose(account, instrument, buys, ev) : ScaleQuantity(ev.Quantity), 0, 0, "",
                CopyName(ev.Name), Core.Globals.MaxDate, null);
            Send(account, order);
            Ok();
            Log.Info(row.Account + ": mercado " + order.OrderAction + " " + instrument.FullName + " x" + order.Quantity);
        }

        public void Flatten(Account account)
        {
            // The tab's instrument, not an event's, decides what is flattened, mapped through
            // Cross like every other copy.
            Instrument instrument = MapInstrument(tab.Instrument);
            if (instrument == null) return;
            account.Flatten(new[] { instrument });
            // All tracking is dropped after flattening; later leader events for old orders no
            // longer find a copy.
            ForgetCopies();
            Log.Info(row.Account + ": zerada em " + instrument.FullName);
        }

        /// <summary>
        /// Clears every per-order map and queue except seenFills and notedFills, which keep
        /// deduplicating fills.
        /// </summary>
        public void ForgetCopies()
        {
            pendingCloses.Clear();
            rejectedStops.Clear();
            closing.Clear();
            waitingSince.Clear();
            recentSends.Clear();
            ocoOf.Clear();
            copies.Clear();
            leaderQty.Clear();
            leaderFilled.Clear();
            leaderFilledAt.Clear();
            converting.Clear();
        }

        public void SyncTo(Instrument instrument, int current, int target)
        {
            Account account = FindAccount(row.Account);
            int delta = target - current;
            if (account == null || delta == 0) return;
            // The licence is not needed when the target is flat or the same side with a smaller
            // size. Example: 3 → 1 is allowed; 3 → -1 and 0 → 2 are blocked (Sign(0) is 0, which
            // differs from Sign(2)).
            if (target != 0 // reduzir ou zerar não abre posição; só ampliar ou inverter é bloqueado
                && !(Math.Sign(target) == Math.Sign(current) && Math.Abs(target) < Math.Abs(current))
                && !Licensing.CanOpen)
            {
                row.Status = "Bloqueada: " + LicenseMessage();
                Log.Warn(row.Account + ": sincronização " + current + " -> " + target + " não enviada, licença " + Licensing.Status);
                return;
            }
            // The difference goes out as one market order: 3 → -1 gives delta -4, a Sell of 4.
            Order order = account.CreateOrder(instrument,
                delta > 0 ? OrderAction.Buy : OrderAction.Sell, OrderType.Market, OrderEntry.Automated,
                TimeInForce.Day, Math.Abs(delta), 0, 0, "", CopyName("Sync"), Core.Globals.MaxDate, null);
            Send(account, order);
            Log.Info(row.Account + ": sincronizando " + instrument.FullName + " " + current + " -> " + target);
        }

        public int CancelCopiesOfFilledOrders(Account account)
        {
            List<Order> live = new List<Order>();
            // The loop runs over a snapshot because Forget removes entries from copies.
            foreach (KeyValuePair<string, Order> kv in copies.ToList())
            {
                int qty, filled;
                // A copy qualifies once the leader's summed fills reach the leader's ordered
                // quantity; copies that already finished are forgotten but not cancelled.
                if (leaderQty.TryGetValue(kv.Key, out qty) && leaderFilled.TryGetValue(kv.Key, out filled) && filled >= qty)
                {
                    if (!Order.IsTerminalState(kv.Value.OrderState)) live.Add(kv.Value);
                    Forget(kv.Key);
                }
            }
            // All live copies go in one Cancel call; the count returned is the number of cancel
            // requests.
            if (live.Count > 0) account.Cancel(live);
            return live.Count;
        }

		// ------------------------------------------------------------------ //
		//  preenchimentos totais da líder e tempo de execução
		// ------------------------------------------------------------------ //

		private void NoteLeaderFill(OrderEvent ev)
		{
			// Fill ids are expected as "order:suffix"; "abc:2" adds to key "abc". Ids with no
			// colon or with a colon first are ignored, as is any id already noted.
			string id = ev.LeaderOrderId ?? "";
			int colon = id.LastIndexOf(':');
			if (colon <= 0 || !notedFills.Add(id)) return;
			string key = id.Substring(0, colon);
			int filled;
			leaderFilled.TryGetValue(key, out filled);
			leaderFilled[key] = filled + ev.Quantity;
			int ordered;
			// The time is set once, when the fills first reach the ordered quantity; with no
			// leaderQty yet, Submit sets it later.
			if (leaderQty.TryGetValue(key, out ordered) && filled + ev.Quantity >= ordered && !leaderFilledAt.ContainsKey(key))
				leaderFilledAt[key] = DateTime.UtcNow;
		}

		/// <summary>
		/// Runs in two phases on each call: first it finishes earlier conversions, then it starts
		/// new ones, so one copy needs at least two calls to become a market order.
		/// </summary>
		public void ConvertLateCopies(Account account, double seconds)
		{
			foreach (KeyValuePair<string, Order> kv in converting.ToList())
			{
				Order o = kv.Value;
				// Copies still waiting for their cancel to land are left for a later call.
				if (!Order.IsTerminalState(o.OrderState)) continue;
				converting.Remove(kv.Key);
				Forget(kv.Key);
				// Example: a copy of 5 with 2 filled that was then cancelled gives a market order
				// of 3; a copy that filled or was rejected is only forgotten.
				int rest = o.Quantity - o.Filled;
				if (o.OrderState == OrderState.Cancelled && rest > 0 && row.Enabled)
				{
					Order market = account.CreateOrder(o.Instrument, o.OrderAction, OrderType.Market, OrderEntry.Automated,
						TimeInForce.Day, rest, 0, 0, "", CopyName("Mercado"), Core.Globals.MaxDate, null);
					Send(account, market);
					Ok();
					Log.Info(row.Account + ": cópia não executou em " + seconds + " s; enviada a mercado " + o.OrderAction + " " + o.Instrument.FullName + " x" + rest);
				}
			}
			// New conversions need ConvertToMarket, while the first phase also finishes
			// conversions when the option is off.
			if (!row.Enabled || !row.ConvertToMarket) return;
			DateTime now = DateTime.UtcNow;
			foreach (KeyValuePair<string, Order> kv in copies.ToList())
			{
				if (converting.ContainsKey(kv.Key)) continue;
				DateTime filledAt;
				// Only copies whose leader fully filled at least `seconds` ago qualify. Example:
				// seconds = 2 and the leader filled at t, so the cancel is sent on the first call
				// after t + 2.
				if (!leaderFilledAt.TryGetValue(kv.Key, out filledAt) || (now - filledAt).TotalSeconds < seconds) continue;
				if (Order.IsTerminalState(kv.Value.OrderState)) { Forget(kv.Key); continue; } // o mercado já levou
				// The copy is recorded as converting before Cancel, so the first phase picks it up
				// even when the cancel lands at once.
				converting[kv.Key] = kv.Value;
				account.Cancel(new[] { kv.Value });
			}
		}

		// ------------------------------------------------------------------ //
		//  OCO: um stop cancelado sozinho na conta real deixa o alvo solto
		// ------------------------------------------------------------------ //

		private bool SiblingFilled(string leaderOrderId)
		{
			// Returns true only when another leader order in the same OCO group still has a copy
			// and has fully filled at the leader, which marks this cancel as caused by the OCO.
			string oco;
			if (!ocoOf.TryGetValue(leaderOrderId, out oco)) return false;
			foreach (KeyValuePair<string, string> kv in ocoOf)
			{
				if (kv.Key == leaderOrderId || kv.Value != oco || !copies.ContainsKey(kv.Key)) continue;
				int ordered, filled;
				if (leaderQty.TryGetValue(kv.Key, out ordered) && leaderFilled.TryGetValue(kv.Key, out filled) && filled >= ordered)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Removes one leader id from every per-order map; pendingCloses, waitingSince, seenFills
		/// and notedFills are left as they are.
		/// </summary>
		private void Forget(string leaderOrderId)
		{
			closing.Remove(leaderOrderId);
			ocoOf.Remove(leaderOrderId);
			copies.Remove(leaderOrderId);
			leaderQty.Remove(leaderOrderId);
			leaderFilled.Remove(leaderOrderId);
			leaderFilledAt.Remove(leaderOrderId);
			converting.Remove(leaderOrderId);
		}

		// ------------------------------------------------------------------ //
		//  fechamento nunca abre posição no sentido contrário
		// ------------------------------------------------------------------ //

		// Contratos abertos que a cópia realmente fecharia: posição líquida da conta mais a perna de
		// abertura das ordens pendentes de "RK:" no mesmo sentido (cobre um fechamento enfileirado
		// logo atrás de uma entrada ainda pendente).
		private static int ClosableQuantity(Account account, Instrument instrument, bool copyBuys)
		{
			// Example: the copy buys (closes a short), so closingSign is -1; a short of 2 gives
			// net -2, a pending RK: sell of 1 gives -3, and the result is max(0, 3) = 3.
			int closingSign = copyBuys ? -1 : 1;
			int net = 0;
			lock (account.Positions)
			{
				Position p = account.Positions.FirstOrDefault(x => x.Instrument == instrument && x.MarketPosition != MarketPosition.Flat);
				if (p != null) net = (p.MarketPosition == MarketPosition.Long ? 1 : -1) * p.Quantity;
			}
			lock (account.Orders)
			{
				// Only the account's own "RK:" orders that are still working count; manual orders
				// never raise or lower the amount.
				foreach (Order o in account.Orders.Where(o => o.Instrument == instrument && !Order.IsTerminalState(o.OrderState) && (o.Name ?? "").StartsWith("RK:", StringComparison.Ordinal)))
				{
					int openSign = (o.Quantity - o.Filled) * (IsBuy(o.OrderAction) ? 1 : -1);
					// An in-flight rejected-stop market close counts in either direction, so a
					// close already sent is subtracted and the same contracts are not closed
					// twice.
					if (Math.Sign(openSign) == closingSign || o.Name == CopyName(RejectedStopCloseName))
						net += openSign;
				}
			}
			// A position on the wrong side, or none, gives 0.
			return Math.Max(0, net * closingSign);
		}

		// True -> pode enviar. Posição reduzida -> envia o que tem. Posição zero -> NÃO envia:
		// espera um pouco (a entrada da cópia pode estar a caminho) e, se ela não aparecer,
		// descarta. Fechar com o lado errado viraria a posição ao contrário.
		private bool CanClose(Account account, Instrument instrument, bool copyBuys, OrderEvent ev)
		{
			string id = ev.LeaderOrderId ?? "";
			int closable = ClosableQuantity(account, instrument, copyBuys);
			if (closable > 0)
			{
				// With only part of the position present, the event is parked for at most
				// ShortCloseWaitSeconds after an entry sent recently; after that it goes ahead and
				// LimitClose trims it.
				if (closable < ScaleQuantity(ev.Quantity) && WaitForEntry(instrument, copyBuys, id))
				{
					pendingCloses.Add(ev); // a entrada da cópia chegou depois; este fechamento espera só ela
					return false;
				}
				if (waitingSince.Remove(id)) Log.Info(row.Account + ": posição apareceu, fechamento em espera copiado: " + ev);
				return true;
			}
			DateTime since;
			if (!waitingSince.TryGetValue(id, out since))
			{
				// With no position and no recent opposite entry, nothing can arrive to close, so
				// the event is dropped at once.
				if (!SentEntryRecently(instrument, copyBuys))
				{
					SkipClosing(ev);
					return false;
				}
				waitingSince[id] = DateTime.UtcNow;
				row.Status = "Aguardando posição " + DateTime.Now.ToString("HH:mm:ss");
				Log.Info(row.Account + ": entrada enviada ainda não aparece na posição; fechamento em espera: " + ev);
			}
			else if ((DateTime.UtcNow - since).TotalSeconds > CloseWaitSeconds)
			{
				waitingSince.Remove(id);
				SkipClosing(ev);
				return false;
			}
			// The event is parked again on every retry until the position shows up or
			// CloseWaitSeconds run out.
			pendingCloses.Add(ev);
			return false;
		}

		private bool WaitForEntry(Instrument instrument, bool copyBuys, string id)
		{
			DateTime since;
			// Once the clock has started, the answer depends only on elapsed time, not on whether
			// an entry is still recent.
			if (waitingSince.TryGetValue(id, out since))
				return (DateTime.UtcNow - since).TotalSeconds <= ShortCloseWaitSeconds;
			if (!SentEntryRecently(instrument, copyBuys)) return false;
			waitingSince[id] = DateTime.UtcNow;
			return true;
		}

		private int LimitClose(Account account, Instrument instrument, bool copyBuys, OrderEvent ev)
		{
			int qty = ScaleQuantity(ev.Quantity);
			int closable = ClosableQuantity(account, instrument, copyBuys);
			// A closable amount of 0 returns the full quantity; Submit and MarketFill call
			// CanClose first, which only lets positive amounts through. Example: scaled 4 with
			// closable 2 gives 2.
			if (closable <= 0 || closable >= qty) return qty;
			row.Status = "Fechamento reduzido: x" + qty + " para x" + closable + " " + DateTime.Now.ToString("HH:mm:ss");
			Log.Warn(row.Account + ": fechamento da líder reduzido de x" + qty + " para x" + closable + ", a posição da conta é menor (evitaria abrir o lado contrário): " + ev);
			return closable;
		}

		public void RetryPendingCloses(Account account)
		{
			RetryRejectedStops(account);
			if (pendingCloses.Count == 0) return;
			// The queue is copied and cleared first, because Submit and MarketFill can park the
			// same events again through CanClose.
			List<OrderEvent> pending = pendingCloses.ToList();
			pendingCloses.Clear();
			// A disabled row drops every parked close and its wait clock.
			if (!row.Enabled) { waitingSince.Clear(); return; }
			foreach (OrderEvent ev in pending)
			{
				try
				{
					if (ev.Type == OrderEventType.Fill) MarketFill(account, ev);
					else Submit(account, ev);
				}
				catch (Exception ex)
				{
					row.Status = "Erro: " + ex.Message;
					Log.Error(row.Account + ": " + ev.Type + " falhou: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// True while either queue holds work, meaning RetryPendingCloses still needs to be called.
		/// </summary>
		public bool HasPendingCloses { get { return pendingCloses.Count > 0 || rejectedStops.Count > 0; } }

		// ------------------------------------------------------------------ //
		//  stop recusado por preço já passado: fecha a mercado, no máximo uma vez
		// ------------------------------------------------------------------ //

		public void OnCopyRejected(Account account, Order rejected, string reason)
		{
			// The rejected order is matched to its leader id by reference or by OrderId; opening
			// copies and stops of other rows are left alone.
			string leaderId = copies.Where(kv => SameOrder(kv.Value, rejected)).Select(kv => kv.Key).FirstOrDefault();
			if (leaderId == null || !closing.Contains(leaderId) || !row.Enabled) return;
			if (rejected.OrderType != OrderType.StopMarket && rejected.OrderType != OrderType.StopLimit) return;
			// Without confirmation that the price passed the stop, nothing is sent and the
			// position stays open without a stop.
			if (!PriceAlreadyPassed(rejected, reason))
			{
				row.Status = "Stop recusado: posição sem stop " + DateTime.Now.ToString("HH:mm:ss");
				Log.Warn(row.Account + ": stop recusado sem indicação de que o preço passou dele; a posição continua aberta e SEM STOP. Motivo: " + reason);
				return;
			}
			// The OCO group is read before Forget removes it; TryCloseRejected needs it to cancel
			// the target.
			string oco;
			ocoOf.TryGetValue(leaderId, out oco);
			RejectedStop stop = new RejectedStop { Order = rejected, Oco = oco, Since = DateTime.UtcNow };
			Forget(leaderId); // a ordem já terminou; o alvo OCO precisa ser cancelado
			// When the position has not appeared yet, the stop is queued and retried by
			// RetryPendingCloses.
			if (!TryCloseRejected(account, stop)) rejectedStops.Add(stop); // a posição pode ainda estar chegando
		}

		private void RetryRejectedStops(Account account)
		{
			if (rejectedStops.Count == 0) return;
			// A disabled row discards queued rejected stops without closing anything.
			if (!row.Enabled) { rejectedStops.Clear(); return; }
			foreach (RejectedStop stop in rejectedStops.ToList())
			{
				try
				{
					if (TryCloseRejected(account, stop)) rejectedStops.Remove(stop);
				}
				catch (Exception ex)
				{
					// A stop whose close threw is removed, so it is not attempted again.
					rejectedStops.Remove(stop);
					row.Status = "Erro: " + ex.Message;
					Log.Error(row.Account + ": fechamento do stop recusado falhou: " + ex.Message);
				}
			}
		}

		private bool TryCloseRejected(Account account, RejectedStop stop)
		{
			Order order = stop.Order;
			bool buys = IsBuy(order.OrderAction);
			int have = 0, doing;
			lock (account.Positions)
			{
				// A buy stop closes a short, so only a position on the opposite side of the stop's
				// action counts.
				Position p = account.Positions.FirstOrDefault(x => x.Instrument == order.Instrument && x.MarketPosition == (buys ? MarketPosition.Short : MarketPosition.Long));
				if (p != null) have = p.Quantity;
			}
			lock (account.Orders)
			{
				// Unfilled RK: market orders on the stop's side are subtracted, since they already
				// close part of the position.
				doing = account.Orders.Where(o => o.Instrument == order.Instrument && o.OrderType == OrderType.Market
					&& !Order.IsTerminalState(o.OrderState) && IsBuy(o.OrderAction) == buys && (o.Name ?? "").StartsWith("RK:", StringComparison.Ordinal))
					.Sum(o => o.Quantity - o.Filled);
			}
			// Example: stop remaining 3, short 3, one RK: market buy of 1 working gives min(3, 3 -
			// 1) = 2.
			int qty = Math.Min(order.Quantity - order.Filled, have - doing);
			if (qty <= 0)
			{
				// Returns false to retry only while there is no position, an entry was sent
				// recently and CloseWaitSeconds have not passed since the rejection.
				if (have == 0 && SentEntryRecently(order.Instrument, buys) && (DateTime.UtcNow - stop.Since).TotalSeconds <= CloseWaitSeconds)
					return false; // a abertura a mercado pode ainda não aparecer na posição
				Log.Info(row.Account + ": stop recusado (S=" + order.StopPrice + "), nada a fechar: a posição já saiu ou está saindo");
				CancelOcoGroup(account, stop.Oco);
				return true;
			}
			Order market = account.CreateOrder(order.Instrument, order.OrderAction, OrderType.Market, OrderEntry.Automated,
				TimeInForce.Day, qty, 0, 0, "", CopyName(RejectedStopCloseName), Core.Globals.MaxDate, null);
			// Submitted directly rather than through Send, so this close never counts as a recent
			// entry in SentEntryRecently.
			account.Submit(new[] { market });
			CancelOcoGroup(account, stop.Oco);
			row.Status = "Stop recusado: fechada a mercado " + DateTime.Now.ToString("HH:mm:ss");
			Log.Warn(row.Account + ": stop S=" + order.StopPrice + " recusado com o preço já além dele; fechando a mercado " + order.OrderAction + " " + order.Instrument.FullName + " x" + qty);
			return true;
		}

		private void CancelOcoGroup(Account account, string oco)
		{
			if (string.IsNullOrEmpty(oco)) return;
			List<Order> live = new List<Order>();
			// Every copy sharing the leader OCO string is cancelled if still working and forgotten
			// whatever its state.
			foreach (string id in ocoOf.Where(kv => kv.Value == oco).Select(kv => kv.Key).ToList())
			{
				Order o;
				if (copies.TryGetValue(id, out o) && !Order.IsTerminalState(o.OrderState)) live.Add(o);
				Forget(id);
			}
			if (live.Count > 0) account.Cancel(live);
		}

		private static bool SameOrder(Order a, Order b) { return ReferenceEquals(a, b) || (!string.IsNullOrEmpty(a.OrderId) && a.OrderId == b.OrderId); }

		// A mensagem de recusa costuma dizer que o preço já passou do stop ("above/below the market");
		// isso só vale se o mercado conhecido da conta confirmar — a mensagem sozinha é uma hipótese.
		private static bool PriceAlreadyPassed(Order stop, string reason)
		{
			// The explicit "above/below the market" wording is accepted alone; any other reason
			// must at least mention price or market, in English or Portuguese, before market data
			// is checked.
			string r = (reason ?? "").ToLowerInvariant();
			if (r.Contains("above the market") || r.Contains("below the market")) return true;
			if (!r.Contains("price") && !r.Contains("market") && !r.Contains("preço") && !r.Contains("mercado")) return false;
			NinjaTrader.Data.MarketData data = stop.Instrument.MarketData;
			if (data == null) return false;
			bool buys = IsBuy(stop.OrderAction);
			// A buy stop checks the ask and a sell stop checks the bid, as well as the last trade;
			// either one beyond the stop is enough.
			return Passed(data.Last, stop.StopPrice, buys) || Passed(buys ? data.Ask : data.Bid, stop.StopPrice, buys);
		}

		private static bool Passed(NinjaTrader.Data.MarketDataEventArgs tick, double stopPrice, bool buys)
		{
			// Ticks with no price, or older than MarketDataMaxAgeSeconds by platform time, prove
			// nothing.
			if (tick == null || tick.Price <= 0 || (Core.Globals.Now - tick.Time).TotalSeconds > MarketDataMaxAgeSeconds) return false;
			// Example: a buy stop at 100 with an ask of 100.25 counts as passed; a sell stop at
			// 100 needs a price at or below 100.
			return buys ? tick.Price >= stopPrice : tick.Price <= stopPrice;
		}

		private bool SentEntryRecently(Instrument instrument, bool copyBuys)
		{
			DateTime now = DateTime.UtcNow;
			// Pruning happens on each call, so the list only holds sends from the last
			// EntryGraceSeconds.
			recentSends.RemoveAll(x => (now - x.Value).TotalSeconds > EntryGraceSeconds);
			// An entry is a send on the same instrument in the direction opposite to the close,
			// and it is not counted once cancelled or rejected.
			return recentSends.Any(x => x.Key.Instrument == instrument && IsBuy(x.Key.OrderAction) != copyBuys
				&& x.Key.OrderState != OrderState.Cancelled && x.Key.OrderState != OrderState.Rejected);
		}

		private void Send(Account account, Order order)
		{
			account.Submit(new[] { order });
			recentSends.Add(new KeyValuePair<Order, DateTime>(order, DateTime.UtcNow)); // alguns eventos chegam antes do retorno do Submit
		}

		private void SkipClosing(OrderEvent ev)
		{
			row.Status = "Fechamento ignorado: sem posição " + DateTime.Now.ToString("HH:mm:ss");
			Log.Warn(row.Account + ": fechamento da líder não copiado, a conta não tem posição para fechar (evitaria abrir o lado contrário): " + ev);
		}

		private static string LicenseMessage()
		{
			return string.IsNullOrEmpty(Licensing.Status.Message) ? "licença inválida" : Licensing.Status.Message;
		}

		internal static bool IsBuy(OrderAction action)
		{
			return action == OrderAction.Buy || action == OrderAction.BuyToCover;
		}

        private void Ok()
        {
            row.Status = "OK " + DateTime.Now.ToString("HH:mm:ss");
        }

        private static string CopyName(string leaderName)
        {
            string name = "RK:" + leaderName;
            // "RK:" is how ClosableQuantity and TryCloseRejected recognise the account's own
            // orders; names are cut to 50 characters, keeping the first 47 of the leader's name.
            return name.Length > 50 ? name.Substring(0, 50) : name;
        }

        private static bool Reverse(ref OrderAction action, ref OrderType type, ref double limit, ref double stop)
        {
            // Any buy action becomes Sell and any sell action becomes Buy, so a short-specific
            // action is not kept.
            action = IsBuy(action) ? OrderAction.Sell : OrderAction.Buy;
            switch (type)
            {
                case OrderType.Market:
                    return true;
                case OrderType.Limit:
                    // A buy limit at 100 becomes a sell stop at 100: the level is kept and only
                    // its role changes.
                    type = OrderType.StopMarket; stop = limit; limit = 0;
                    return true;
                case OrderType.StopMarket:
                    type = OrderType.Limit; limit = stop; stop = 0;
                    return true;
                // Any other type, such as StopLimit, is not mapped; Submit drops it, while Change
                // uses the action and prices as already flipped.
                default:
                    return false;
            }
        }

        private static T Parse<T>(string value) where T : struct
        {
            // Enum.Parse is case-sensitive here and throws on unknown names, which Apply or
            // RetryPendingCloses catch.
            return (T)Enum.Parse(typeof(T), value);
        }

        private sealed class RejectedStop
        {
            public Order Order;
            /// <summary>
            /// The leader's OCO string, taken before Forget, so the group can still be cancelled
            /// later.
            /// </summary>
            public string Oco;
            /// <summary>
            /// UTC time of the rejection, the start of the CloseWaitSeconds retry window.
            /// </summary>
            public DateTime Since;
        }
    }
}
