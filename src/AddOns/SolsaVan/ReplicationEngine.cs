/*
 * Runs copy trading: leader order events, from local leader monitors or from the relay, become
 * work items that follower executors apply on one worker thread. Timers drive reconciliation,
 * position audits, late-copy conversion, remote position and presence exchange, and daily-loss
 * checks. Every account action goes through the work collection. Loss-limit trips and lock
 * enforcement go through the urgent queue, which the worker drains before each ordinary item.
 * Reconcile must run after settings change so monitors, follower subscriptions, price watches and
 * the relay match the tabs. Dispose stops the timers, unhooks the accounts and completes the work
 * collection so the worker thread ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
    /// <summary>
    /// Coordinates all Solsavan activity. Account work runs on a dedicated worker thread; the settings
    /// lock guards the tab list, the leader monitors and the executors.
    /// </summary>
    internal sealed class ReplicationEngine : IDisposable
    {
        // Same-account risk enforcement: how often the daily-loss limit is re-evaluated, how long a locked
        // account's pending orders get before its positions are closed anyway, how often that close is retried,
        // and the name of the lock's own market-close orders.
        private const int RiskCheckMs = 200;
        private const double LockOrderWaitSeconds = 5.0;     // pending orders get this long before the positions are closed anyway
        private const double LockCloseRetrySeconds = 3.0;    // how often a stuck position is re-closed while locked
        private const double UnpricedWarnSeconds = 5.0;     // how long a position may stay unpriced before it is logged
        private const string LockCloseName = "RK:TravaPerda";   // name of the lock's own market close; never cancelled by the lock

        // One lock per account: the orders already cancelled, when each working order was first seen, and
        // when the positions were last closed.
        private sealed class RiskLock
        {
            /// <summary>
            /// Add returns true only the first time an order is seen, and EnforceLock cancels only
            /// on that first time, so no order is cancelled twice; entries are pruned once an order
            /// stops working.
            /// </summary>
            public readonly HashSet<Order> Cancelled = new HashSet<Order>();
            /// <summary>
            /// An order's age is measured from this first sighting, not from its submission, so an
            /// order that has been pending for a while still gets the full wait after the lock
            /// starts.
            /// </summary>
            public readonly Dictionary<Order, DateTime> Seen = new Dictionary<Order, DateTime>();
            /// <summary>
            /// MinValue lets the first close go out at once, because any current time is more than
            /// LockCloseRetrySeconds past it.
            /// </summary>
            public DateTime LastClose = DateTime.MinValue;
            // Set on the first "ordens ainda pendentes após X s" nag; cleared once no orders remain, so a
            // re-lock after the held ones executed gets one fresh heads-up.
            public bool WarnedStuck;
        }

        // Only non-flat positions count toward exposure and the daily PnL.
        internal static bool CountsInExposure(Position p)
        {
            return p.MarketPosition != MarketPosition.Flat;
        }

        private readonly AppSettings settings;
        private readonly Identity identity;
        private readonly Thread worker;
        private readonly Timer auditTimer;
        private readonly Timer remoteTimer;
        private readonly Timer riskTimer;
        private readonly Timer convertTimer;

        /// <summary>
        /// Keyed by leader account name; only Local tabs with a leader account whose account was
        /// found get a monitor, and Reconcile adds and removes entries to match the tabs.
        /// </summary>
        private readonly Dictionary<string, LeaderMonitor> monitors = new Dictionary<string, LeaderMonitor>();
        /// <summary>
        /// Keyed by tab Id and follower account joined with '|', for example "tab1|Sim101"; reads
        /// and writes happen only inside Executor under Sync.
        /// </summary>
        private readonly Dictionary<string, FollowerExecutor> executors = new Dictionary<string, FollowerExecutor>();
        /// <summary>
        /// Each follower account is hooked to the three follower handlers at most once; accounts
        /// stay hooked until Dispose, even if they leave every tab.
        /// </summary>
        private readonly HashSet<Account> execSubscribed = new HashSet<Account>();
        private RelayClient relay;
        /// <summary>
        /// The URL, key and remote id the current relay was built with; Reconcile rebuilds the
        /// relay when the new combination differs.
        /// </summary>
        private string relayKey;
        /// <summary>
        /// The latest leader quantity per canonical contract name received from the relay, each
        /// entry carrying its own snapshot time so Audit can tell when it is stale.
        /// </summary>
        private readonly ConcurrentDictionary<string, PositionSnapshot> remoteSnapshots = new ConcurrentDictionary<string, PositionSnapshot>();
        /// <summary>
        /// Ordinary work for the single worker thread, taken in FIFO order; after CompleteAdding,
        /// any Add throws InvalidOperationException, which the timer and event paths catch.
        /// </summary>
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly ConcurrentQueue<Action> urgent = new ConcurrentQueue<Action>();      // queued first, drained ahead of work
        /// <summary>
        /// Accounts with a trip already queued, so a second row or tab on the same account cannot
        /// queue another trip before the first has run.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> pendingTrips = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Accounts locked after a loss-limit trip; an entry exists from TripRisk until CheckLocks
        /// sees a row re-enabled or no loss limit left.
        /// </summary>
        private readonly ConcurrentDictionary<string, RiskLock> locks = new ConcurrentDictionary<string, RiskLock>();
        /// <summary>
        /// Accounts with an EnforceLock already queued from CheckLocks, so the 200 ms timer does
        /// not pile up enforcement passes.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> pendingLocks = new ConcurrentDictionary<string, bool>();
        private int riskBusy;                  // never a second CheckRisk pass while one is still working
        private int convertQueued;             // never a second convert pass while one is still queued
        private int convertTicks;              // the safety audit runs every 4th convert pass
        private string lastRiskError;          // so a repeating error is logged once, not every 200 ms
        /// <summary>
        /// Keyed "account|contract full name"; both of these collections are touched only from
        /// CheckRisk, and the riskBusy flag keeps that to one pass at a time.
        /// </summary>
        private readonly Dictionary<string, DateTime> unpricedSince = new Dictionary<string, DateTime>();
        private readonly HashSet<string> unpricedWarned = new HashSet<string>();   // keys already logged, until the contract is priced again

        public string RelayStatus { get; private set; } = "Desligado";
        public event Action<string> RelayStatusChanged;
        public readonly object Sync = new object();

        public ReplicationEngine(AppSettings settings, Identity identity)
        {
            this.settings = settings;
            this.identity = identity;
            // A background thread, so it cannot keep the process alive; it must be running before
            // the timers start queuing work.
            worker = new Thread(WorkLoop) { IsBackground = true, Name = "SolsaVan" };
            worker.Start();
            // With AuditSeconds at 0 or below the timer still fires every second, but only
            // Reconcile runs; for example, AuditSeconds = 10 gives a 10000 ms period with a
            // Reconcile and a queued audit on each tick.
            int auditMs = Math.Max(1, settings.AuditSeconds) * 1000;
            // Reconcile runs directly on the timer thread, and only the audit goes through the
            // worker; a tick still running when Dispose completes the work collection drops it.
            auditTimer = new Timer(_ => { Reconcile(); if (settings.AuditSeconds > 0) try { work.Add(() => Audit(false)); } catch (InvalidOperationException) {} }, null, auditMs, auditMs);
            remoteTimer = new Timer(_ => RemoteTick(), null, 2000, 2000);
            riskTimer = new Timer(_ => RiskTick(), null, RiskCheckMs, RiskCheckMs);
            // Convert late copies on a short timer; every fourth pass also audits divergent rows.
            convertTimer = new Timer(_ => QueueConvert(), null, 250, 250);
            // Sets up monitors, subscriptions, price watches and the relay at once instead of
            // waiting for the first audit tick.
            Reconcile();
        }

        public Identity Identity { get { return identity; } }

        /// <summary>
        /// Brings runtime state in line with the settings: price watches for risk-enabled follower
        /// contracts, one leader monitor per Local leader account, follower event hooks, and a
        /// relay client only when a tab needs one.
        /// </summary>
        public void Reconcile()
        {
            List<Instrument> watched;
            lock (Sync)
            {
                // Builds the list of follower contracts whose loss limit needs live prices: each
                // risk-enabled row's executor maps the tab's contract, and unmapped results (null)
                // and duplicates are dropped.
                watched = settings.Tabs.Where(t => !string.IsNullOrEmpty(t.Instrument))
                    .SelectMany(t => t.Followers.Where(r => r.RiskEnabled).ToList()
                        .Select(r => Executor(t, r).MapInstrument(t.Instrument))
                        .Where(i => i != null)).Distinct().ToList();
            }
            // Subscribe last prices outside the settings lock.
            foreach (var instrument in watched) LivePrices.Watch(instrument);

            lock (Sync)
            {
                var leaders = new HashSet<string>(settings.Tabs
                    .Where(t => t.Mode == TabMode.Local && !string.IsNullOrEmpty(t.LeaderAccount))
                    .Select(t => t.LeaderAccount));
                // Monitors whose leader is no longer used by any Local tab are disposed and
                // removed; the keys are copied first because the dictionary changes inside the
                // loop.
                foreach (string name in monitors.Keys.Where(n => !leaders.Contains(n)).ToList())
                { monitors[name].Dispose(); monitors.Remove(name); }
                foreach (string name in leaders.Where(n => !monitors.ContainsKey(n)))
                {
                    // A leader whose account cannot be found gets no monitor now; a later
                    // Reconcile tries again.
                    var account = FollowerExecutor.FindAccount(name);
                    if (account != null) monitors[name] = new LeaderMonitor(account, ev => OnLeaderEvent(name, ev));
                }
                foreach (string name in settings.Tabs.SelectMany(t => t.Followers).Select(r => r.Account).Distinct())
                {
                    var account = FollowerExecutor.FindAccount(name);
                    if (account != null && execSubscribed.Add(account))
                    {
                        account.ExecutionUpdate += OnFollowerExecution;
                        account.PositionUpdate += OnFollowerPosition;
                        account.OrderUpdate += OnFollowerOrder;
                    }
                }
                // A relay is needed when any tab is Remote or sends to at least one enabled remote
                // target.
                bool needRelay = settings.Tabs.Any(t => t.Mode == TabMode.Remote || t.RemoteTargets.Any(r => r.Enabled));
                string key = settings.RelayUrl + "|" + settings.RelayKey + "|" + identity.RemoteId;
                // An existing client is dropped when it is no longer needed or when the URL, key
                // or identity changed; the block below then creates a new one if it is still
                // needed.
                if (relay != null && (!needRelay || key != relayKey))
                {
                    relay.Dispose(); relay = null;
                    SetRelayStatus("Desligado");
                }
                // No client is created without a URL, so the status stays at the disconnected
                // value set above.
                if (needRelay && relay == null && !string.IsNullOrWhiteSpace(settings.RelayUrl))
                {
                    relayKey = key;
                    relay = new RelayClient(settings.RelayUrl, settings.RelayKey, identity);
                    relay.StatusChanged += SetRelayStatus;
                    relay.MessageReceived += OnRelayMessage;
                    relay.PresenceReceived += OnPresence;
                    relay.Start();
                }
            }
        }

        /// <summary>
        /// Timers are stopped first so fewer new items are queued; remaining queued work still runs
        /// before the worker ends, because CompleteAdding lets the consuming loop drain what is
        /// already there.
        /// </summary>
        public void Dispose()
        {
            auditTimer.Dispose();
            remoteTimer.Dispose();
            riskTimer.Dispose();
            convertTimer.Dispose();
            lock (Sync)
            {
                if (relay != null) relay.Dispose();
                relay = null;
                foreach (var m in monitors.Values) m.Dispose();
                monitors.Clear();
                foreach (var account in execSubscribed)
                {
                    account.ExecutionUpdate -= OnFollowerExecution;
                    account.PositionUpdate -= OnFollowerPosition;
                    account.OrderUpdate -= OnFollowerOrder;
                }
                execSubscribed.Clear();
            }
            LivePrices.Clear();
            work.CompleteAdding();
        }

        public void FlattenTab(InstrumentTab tab)
        {
            // The event gets a fresh id and timestamp when the request is made, and the same event
            // goes to the local followers and to the remote targets.
            var ev = new OrderEvent { Type = OrderEventType.Flatten, LeaderOrderId = Guid.NewGuid().ToString("N"), Instrument = tab.Instrument, TimeUnixMs = Time.NowMs() };
            work.Add(() =>
            {
                // In Local mode the leader is flattened through its monitor with
                // FlattenWithoutCopy, and the followers are then flattened below by the event
                // itself.
                if (tab.Mode == TabMode.Local)
                {
                    LeaderMonitor monitor;
                    lock (Sync) monitors.TryGetValue(tab.LeaderAccount ?? "", out monitor);
                    var instrument = string.IsNullOrEmpty(tab.Instrument) ? null : Instrument.GetInstrument(tab.Instrument, false);
                    if (monitor != null && instrument != null)
                    {
                        monitor.FlattenWithoutCopy(instrument);
                        Log.Info(tab.LeaderAccount + ": líder zerada em " + instrument.FullName);
                    }
                }
                // Only enabled rows are flattened, and Executors leaves out the leader's own
                // account in Local mode.
                foreach (var row in Executors(tab).Where(x => x.Row.Enabled)) row.Apply(ev);
            });
            // Sent at once from the calling thread, without waiting for the local work to run;
            // Remote tabs do not forward a flatten.
            if (tab.Mode == TabMode.Local) SendToTargets(tab, "order", ev);
        }

        /// <summary>
        /// Flattens one follower's copy on the worker thread; a missing or disconnected account is
        /// only logged.
        /// </summary>
        public void FlattenRow(InstrumentTab tab, FollowerRow row)
        {
            work.Add(() =>
            {
                var account = FollowerExecutor.FindAccount(row.Account);
                if (account == null || account.ConnectionStatus != ConnectionStatus.Connected)
                { Log.Warn(row.Account + ": desconectada, não foi possível zerar"); return; }
                Executor(tab, row).Flatten(account);
            });
        }

        /// <summary>
        /// The only caller that passes true, so Audit also cancels copies and brings positions to
        /// the expected size instead of only marking divergence.
        /// </summary>
        public void SyncPositions(InstrumentTab tab) { work.Add(() => Audit(true, tab)); }

        /// <summary>Queue one audit pass before the next periodic one.</summary>
        public void AuditSoon()
        {
            if (settings.AuditSeconds > 0) work.Add(() => Audit(false));
        }

        /// <summary>
        /// Returns the cached executor for this tab and account, replacing it when the row object
        /// is a different instance, so the executor's Row is always the row now in the settings; a
        /// replaced executor's state is discarded.
        /// </summary>
        public FollowerExecutor Executor(InstrumentTab tab, FollowerRow row)
        {
            lock (Sync)
            {
                string key = tab.Id + "|" + row.Account;
                FollowerExecutor existing;
                if (!executors.TryGetValue(key, out existing) || !ReferenceEquals(existing.Row, row))
                    executors[key] = existing = new FollowerExecutor(tab, row);
                return existing;
            }
        }

        // Queues one late-copy conversion pass at a time; every fourth pass also audits when a row is divergent.
        private void QueueConvert()
        {
            // The flag is set here and cleared only when the queued pass starts, so at most one
            // pass sits in the queue while another can run.
            if (Interlocked.Exchange(ref convertQueued, 1) == 1) return;
            try { work.Add(() =>
            {
                // Cleared before the work begins so the next timer tick can queue a follow-up
                // while this pass is still running.
                Volatile.Write(ref convertQueued, 0);
                ConvertLateCopies();
                // convertTicks is touched only on the worker thread; at the 250 ms timer period,
                // every fourth pass means roughly one audit per second while any row is divergent.
                if (++convertTicks % 4 == 0 && settings.AuditSeconds > 0 && Tabs().Any(t => t.Followers.ToList().Any(r => r.Divergent))) Audit(false);
            }); } catch (InvalidOperationException) {}
        }

        // For each connected follower account: retry pending closes, then convert copies older than the configured age.
        private void ConvertLateCopies()
        {
            // The age has a floor of half a second: ConvertAfterSeconds = 0 or negative still
            // waits 0.5 s.
            double ageS = Math.Max(0.5, settings.ConvertAfterSeconds);
            foreach (var tab in Tabs())
                foreach (var row in Executors(tab))
                {
                    var account = FollowerExecutor.FindAccount(row.Row.Account);
                    if (account == null || account.ConnectionStatus != ConnectionStatus.Connected) continue;
                    // Pending closes are retried before conversion, on every pass for each
                    // connected account, without waiting for a position change.
                    row.RetryPendingCloses(account);
                    row.ConvertLateCopies(account, ageS);
                }
        }

        /// <summary>The daily result of one account: realized profit/loss plus the unrealized profit/loss of each
        /// open position at its live last price. `prices` describes how each position was valued; `unpriced`
        /// lists the positions whose contract has no live price.</summary>
        public static double DailyPnL(Account account, out string prices, out List<Instrument> unpriced)
        {
            prices = "";
            unpriced = new List<Instrument>();
            // Realized profit/loss in the account's own currency is the starting point, and each
            // priced open position adds its unrealized result on top.
            double daily = account.Get(AccountItem.RealizedProfitLoss, account.Denomination);
            List<Position> open;
            // Positions are copied under the collection's lock and valued outside it.
            lock (account.Positions) open = account.Positions.Where(CountsInExposure).ToList();
            foreach (var position in open)
            {
                // Subscribing here means a position with no quote yet will have one on a later
                // pass; until then it is listed as unpriced and left out of the total.
                LivePrices.Watch(position.Instrument);
                double price, age;
                if (!LivePrices.TryGet(position.Instrument, out price, out age)) { unpriced.Add(position.Instrument); continue; }
                double unrealized = position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, price);
                // A non-finite unrealized value is left out of the total and out of the price
                // description, but the position is not listed as unpriced either.
                if (double.IsNaN(unrealized) || double.IsInfinity(unrealized)) continue;
                daily += unrealized;
                prices += (prices.Length > 0 ? "; " : "") + position.Instrument.FullName + " " + (position.MarketPosition == MarketPosition.Long ? "+" : "-")
                    + position.Quantity + " médio " + position.AveragePrice + " a " + price + " (cotação de " + age.ToString("0.0") + " s atrás)";
            }
            // A non-finite total is returned as 0, which never reaches a positive loss limit.
            return !double.IsNaN(daily) && !double.IsInfinity(daily) ? daily : 0;
        }

        public static double DailyPnL(Account account)
        { string prices; List<Instrument> unpricedOut; return DailyPnL(account, out prices, out unpricedOut); }

        /// <summary>Daily-loss enforcement for same-account copies, on the risk timer. Never runs two passes at
        /// once; a limit breach is handed to the work thread as urgent work.</summary>
        private void RiskTick()
        {
            // The exchange returns 1 when another pass still holds the flag, so a slow pass makes
            // later ticks return at once instead of overlapping.
            if (Interlocked.Exchange(ref riskBusy, 1) == 1) return;
            try { CheckRisk(); }
            catch (Exception e) { if (e.Message != lastRiskError) Log.Warn("Limite de risco: " + e.Message); lastRiskError = e.Message; }
            finally { Volatile.Write(ref riskBusy, 0); }
        }

        private void CheckRisk()
        {
            // Executors leaves out a Local tab's leader account, so the leader itself is never
            // limited here.
            var all = Tabs().SelectMany(Executors).ToList();
            // Existing locks are handled before new breaches, so an account unlocked by
            // re-enabling is measured again in this same pass.
            CheckLocks(all);                                    // release or keep enforcing existing locks
            var now = DateTime.UtcNow;
            foreach (var row in all)
            {
                var r = row.Row;
                // Rows are skipped when disabled, when risk is off or the limit is 0 or below, or
                // when a trip for the account is already queued.
                if (!r.Enabled || !r.RiskEnabled || r.MaxDailyLoss <= 0 || pendingTrips.ContainsKey(r.Account)) continue;
                var account = FollowerExecutor.FindAccount(r.Account);
                if (account == null || account.ConnectionStatus != ConnectionStatus.Connected) continue;
                string prices;
                List<Instrument> unpriced;
                double daily = DailyPnL(account, out prices, out unpriced);   // subscribes each position's last price
                WarnUnpriced(account, unpriced, now);             // after 5 s an unpriced position is logged as outside the limit
                // The trip fires when the result is at or below minus the limit: with MaxDailyLoss
                // = 500, a daily result of -499.99 continues and -500.00 trips; TryAdd failing
                // means another row on the same account already queued the trip.
                if (daily > -r.MaxDailyLoss || !pendingTrips.TryAdd(r.Account, true)) continue;
                string reason = "limite de perda diária: resultado do dia " + daily.ToString("#,0.00") + " (máx. -" + r.MaxDailyLoss.ToString("#,0.00") + ")"
                    + "; realizado " + account.Get(AccountItem.RealizedProfitLoss, account.Denomination).ToString("#,0.00")
                    + (prices.Length > 0 ? "; em aberto: " + prices : "");
                // The pending mark is removed in finally, even if TripRisk throws, so the account
                // can be checked again afterwards.
                RunUrgent(() => { try { TripRisk(account, reason); } finally { bool gone; pendingTrips.TryRemove(account.Name, out gone); } });
            }
        }

        // A position with no live last price is left out of the daily PnL. After UnpricedWarnSeconds per key,
        // say so once in the log, and log again when the price returns.
        private void WarnUnpriced(Account account, List<Instrument> unpriced, DateTime now)
        {
            // Matching on the name plus '|' keeps account "A" from picking up keys of account
            // "AB"; keys of this account that are no longer unpriced are cleared.
            foreach (var key in unpricedSince.Keys.Where(k => k.StartsWith(account.Name + "|", StringComparison.Ordinal)).ToList())
                if (!unpriced.Any(i => key == account.Name + "|" + i.FullName))
                {
                    // Remove returns true only for keys that had been warned, so the recovery is
                    // logged just when the earlier warning was.
                    if (unpricedWarned.Remove(key))
                        Log.Info(account.Name + ": cotação de " + key.Substring(account.Name.Length + 1) + " voltou; a posição volta a contar no limite de perda diária");
                    unpricedSince.Remove(key);
                }
            foreach (var instrument in unpriced)
            {
                string key = account.Name + "|" + instrument.FullName;
                DateTime since;
                // The first unpriced sighting only records the time; a warning needs a later pass.
                if (!unpricedSince.TryGetValue(key, out since)) { unpricedSince[key] = now; continue; }
                // Warned once per key, until a fresh quote clears it.
                if ((now - since).TotalSeconds > UnpricedWarnSeconds && unpricedWarned.Add(key))
                    Log.Warn(account.Name + ": sem cotação recente de " + instrument.FullName + "; o resultado em aberto dessa posição fica fora do limite de perda diária até a cotação voltar");
            }
        }

        // Release a lock once the account is enabled again or has no loss limit left; otherwise keep enforcing
        // it while the account still has exposure.
        private void CheckLocks(List<FollowerExecutor> all)
        {
            foreach (string name in locks.Keys.ToList())
            {
                // Rows come from the executor list, so a Local tab's leader account is not
                // counted; an account that is in no row has no risk-enabled row either and is
                // released.
                var rows = all.Select(x => x.Row).Where(r => r.Account == name).ToList();
                if (rows.Any(r => r.Enabled)
                    || !rows.Any(r => r.RiskEnabled && r.MaxDailyLoss > 0))
                {
                    RiskLock gone;
                    if (locks.TryRemove(name, out gone)) Log.Info(name + ": trava da perda diária liberada (" +
                        (rows.Any(r => r.Enabled) ? "conta ligada de novo" : "limite de risco desativado") + ")");
                    continue;
                }
                var account = FollowerExecutor.FindAccount(name);
                // Enforcement is only queued while the account is connected and still has an open
                // position or working order; the lock itself stays until released above.
                if (account == null || account.ConnectionStatus != ConnectionStatus.Connected || !HasExposure(account)) continue;
                // TryAdd fails while an enforcement for this account is still queued, so the timer
                // adds no second one.
                if (!pendingLocks.TryAdd(name, true)) continue;
                RunUrgent(() => { try { EnforceLock(account); } finally { bool gone; pendingLocks.TryRemove(account.Name, out gone); } });
            }
        }

        // Real standing exposure: an open position or a working order.
        private static bool HasExposure(Account account)
        {
            // An open position counts first; only when there is none are the working orders
            // checked, each collection under its own lock.
            lock (account.Positions) { if (account.Positions.Any(CountsInExposure)) return true; }
            lock (account.Orders) return account.Orders.Any(o => !Order.IsTerminalState(o.OrderState));
        }

        // Cancels each working order of a locked account once (the lock's own close excepted). Once the pending
        // orders have had LockOrderWaitSeconds, every open position is closed at market, retried every
        // LockCloseRetrySeconds while no close of the lock is still working.
        private void EnforceLock(Account account, Order trigger = null)
        {
            RiskLock rl;
            // No lock means it was released in the meantime, and nothing is done.
            if (!locks.TryGetValue(account.Name, out rl)) return;
            var now = DateTime.UtcNow;
            List<Order> working;
            lock (account.Orders) working = account.Orders.Where(o => !Order.IsTerminalState(o.OrderState)).ToList();
            // The order that caused this call may not be in the account's order list yet, so it is
            // added while still non-terminal.
            if (trigger != null && !Order.IsTerminalState(trigger.OrderState) && !working.Contains(trigger)) working.Add(trigger);
            // Fully filled orders are left alone, and the lock's own market closes are never
            // cancelled.
            var queued = working.Where(o => o.Name != LockCloseName && o.Filled < o.Quantity && rl.Cancelled.Add(o)).ToList();
            if (queued.Count > 0)
            {
                account.Cancel(queued);
                Log.Info(account.Name + ": conta travada pela perda diária; " + queued.Count + " ordem(ns) cancelada(s): " + string.Join(", ",
                    queued.Select(o => o.OrderAction + " " + o.OrderType + " " + o.Instrument.FullName + " x" + (o.Quantity - o.Filled) + " (" + o.Name + ")")));
            }
            // Tracking of orders that stopped working is dropped, so the Seen and Cancelled sets
            // never hold more than the current working orders.
            foreach (var gone in rl.Seen.Keys.Where(o => !working.Contains(o)).ToList()) rl.Seen.Remove(gone);
            rl.Cancelled.RemoveWhere(o => !working.Contains(o));
            // Remember when each working order was first seen.
            foreach (var o in working.Where(o => !rl.Seen.ContainsKey(o))) rl.Seen[o] = now;
            if (working.Count > 0)
            {
                // While every working order is younger than the wait, closing is deferred; with
                // the first order seen at t = 0, calls before t = 5 s return here and the one at 5
                // s or later goes on to close.
                if (working.All(o => (now - rl.Seen[o]).TotalSeconds < LockOrderWaitSeconds)) return;
                if (!rl.WarnedStuck) Log.Warn(account.Name + ": ordens ainda pendentes após " + LockOrderWaitSeconds + " s na conta travada; zerando a posição assim mesmo (se alguma executar depois, ela também é zerada)");
                rl.WarnedStuck = true;
            }
            else rl.WarnedStuck = false;
            // No new close while one of the lock's closes is still working, and at most one close
            // every 3 s: a close at t = 10 s blocks further closes until t = 13 s.
            if (working.Any(o => o.Name == LockCloseName) || (now - rl.LastClose).TotalSeconds < LockCloseRetrySeconds) return;
            List<Position> open;
            lock (account.Positions) open = account.Positions.Where(CountsInExposure).ToList();
            if (open.Count == 0) return;
            // The time is stamped before submitting, so a failing submission still waits out the
            // retry interval.
            rl.LastClose = now;
            // Each open position gets the opposite market order for its full quantity, named with
            // LockCloseName so the cancel step and OnFollowerOrder skip it.
            var closes = open.Select(p => account.CreateOrder(p.Instrument, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy,
                OrderType.Market, OrderEntry.Automated, TimeInForce.Day, p.Quantity, 0, 0, "", LockCloseName, Core.Globals.MaxDate, null)).ToList();
            account.Submit(closes);
            Log.Warn(account.Name + ": conta travada pela perda diária; zerando a mercado " + string.Join(", ",
                open.Select(p => p.Instrument.FullName + " " + (p.MarketPosition == MarketPosition.Long ? "comprada" : "vendida") + " x" + p.Quantity)));
        }

        // Runs the action on the work thread ahead of the queued work; the empty item wakes the loop.
        private void RunUrgent(Action action)
        {
            // Queued before the wake-up item is added, so the worker finds the action when it
            // takes that item.
            urgent.Enqueue(action);
            // An empty item is enough because the worker drains the urgent queue before running
            // each ordinary item; after Dispose the add throws and is ignored.
            try { work.Add(() => { }); } catch (InvalidOperationException) {}
        }

        // Account P&L breached the limit: every enabled copy in every tab that mirrors the account goes off,
        // the account is locked (its orders cancelled and its positions zeroed), and the new state is persisted.
        private void TripRisk(Account account, string reason)
        {
            // Every tab is included, so all copies on this account go off together.
            var rows = Tabs().SelectMany(Executors).Where(x => x.Row.Account == account.Name).ToList();
            // A second trip for an account whose rows are already all disabled does nothing, so
            // the lock is not reset and the error is not logged twice.
            if (!rows.Any(x => x.Row.Enabled)) return;
            foreach (var row in rows) { row.Row.Enabled = false; row.Row.Divergent = false; row.Row.Status = "Desligada: perda diária atingida"; }
            // Tracked copies are forgotten so later conversions and close retries do not act on
            // positions the lock is about to close.
            foreach (var row in rows) row.ForgetCopies();                     // topped-up positions are gone; their tracking is stale
            // The lock must exist before EnforceLock runs, since EnforceLock returns at once
            // without one; a new lock also starts with empty tracking.
            locks[account.Name] = new RiskLock();
            Log.Error(account.Name + ": " + reason + ". Conta desligada em todas as abas e travada: ordens canceladas e posições zeradas.");
            EnforceLock(account);                  // cancel and close now
            // The disabled rows are saved so the accounts stay off after a restart; a save failure
            // is logged and the lock stays in force.
            try { lock (Sync) SettingsStore.Save(settings); } catch (Exception e) { Log.Error("Falha ao salvar configurações: " + e.Message); }
        }

        private List<FollowerExecutor> Executors(InstrumentTab tab)
        {
            // The rows are copied under Sync, and an executor is fetched or created for each one.
            lock (Sync) return tab.Followers
                .Where(r => tab.Mode != TabMode.Local || r.Account != tab.LeaderAccount).ToList() // the leader is not its own follower
                .Select(r => Executor(tab, r)).ToList();
        }

        /// <summary>
        /// A copy taken under Sync, so callers can loop over it while the settings change.
        /// </summary>
        private List<InstrumentTab> Tabs() { lock (Sync) return settings.Tabs.ToList(); }

        // Logs each fill of a replicated order: order, quantity, price and account.
        private void OnFollowerExecution(object sender, ExecutionEventArgs e)
        {
            try
            {
                var execution = e.Execution;
                var order = execution?.Order;
                string name = order?.Name ?? "";
                // Only orders whose name starts with "RK:" are logged, which includes the lock's
                // own closes.
                if (!name.StartsWith("RK:", StringComparison.Ordinal)) return;
                Log.Info(execution.Account.Name + ": executada " + order.OrderAction + " " + execution.Instrument.FullName + " x" + execution.Quantity + " @ " + execution.Price + " (" + order.Name + ")");
            }
            catch { /* diagnostic only */ }
        }

        // Replicated orders are tagged RK: on submission; an error here means the platform refused the copy.
        private void OnFollowerOrder(object sender, OrderEventArgs e)
        {
            var order = e.Order;
            var account = sender as Account;
            if (order == null || account == null) return;
            // On a locked account, any live order other than the lock's close triggers enforcement
            // at once, instead of waiting for the next 200 ms check; TriggerPending and
            // ChangeSubmitted states do not trigger it.
            if (locks.ContainsKey(account.Name) && order.Name != LockCloseName
                && !Order.IsTerminalState(e.OrderState) && e.OrderState != OrderState.TriggerPending && e.OrderState != OrderState.ChangeSubmitted)
                RunUrgent(() => EnforceLock(account, order));   // order arriving on a locked account -> cancel
            // The lock check above applies to every order; the rejection handling below applies
            // only to orders named with "RK:".
            if (!(order.Name ?? "").StartsWith("RK:", StringComparison.Ordinal)) return;
            // A refused change leaves the copy at its previous price; it is only logged.
            if (e.Error == ErrorCode.UnableToChangeOrder)
            {
                LeaderMonitor.LogRejected(account.Name + ": alteração da cópia recusada pelo NinjaTrader/corretora, a ordem continua no preço anterior: ", order, e);
                return;
            }
            // Only outright rejections go on to the executors, and other states return here.
            if (e.OrderState != OrderState.Rejected) return;
            LeaderMonitor.LogRejected(account.Name + ": cópia rejeitada pelo NinjaTrader/corretora: ", order, e);
            string reason = LeaderMonitor.RejectReason(e);
            // Every executor on this account, in every tab, is told on the worker thread, ahead of
            // queued work.
            RunUrgent(() => { foreach (var row in Tabs().SelectMany(Executors).Where(x => x.Row.Account == account.Name)) row.OnCopyRejected(account, order, reason); });
        }

        // On a position change, retry the pending closes of the copies on that account; only executors with
        // pending closes are visited.
        private void OnFollowerPosition(object sender, PositionEventArgs e)
        {
            var account = sender as Account;
            if (account == null) return;
            // Queued as ordinary work, not urgent; an add after Dispose throws and is ignored.
            try { work.Add(() =>
            {
                foreach (var row in Tabs().SelectMany(Executors).Where(x => x.Row.Account == account.Name && x.HasPendingCloses)) row.RetryPendingCloses(account);
            }); }
            catch (InvalidOperationException) {}
        }

        private void OnLeaderEvent(string leaderAccount, OrderEvent ev)
        {
            // A tab matches when it is Local, has this leader and ContractMap.Same says the
            // event's contract is the tab's contract.
            foreach (var tab in Tabs().Where(t => t.Mode == TabMode.Local && t.LeaderAccount == leaderAccount && ContractMap.Same(t.Instrument, ev.Instrument)))
            {
                // The rows are taken when the event arrives, so a row added later does not get
                // this event.
                var rows = Executors(tab);
                Log.Info(tab.Header + ": líder " + leaderAccount + " " + ev);
                work.Add(() => rows.ForEach(r => r.Apply(ev)));   // local tabs always replicate; remote flags gate only what is received/sent
                // Sent right away from the event thread, without waiting for the local copies to
                // be applied.
                SendToTargets(tab, "order", ev);
            }
        }

        private void OnRelayMessage(string kind, string from, Dictionary<string, object> data)
        {
            if (kind == "order")
            {
                var ev = Json.Serializer.ConvertToType<OrderEvent>(data);
                // With two senders both using id "42", the keys become "A:42" and "B:42", so their
                // copies are tracked apart.
                ev.LeaderOrderId = from + ":" + ev.LeaderOrderId;   // keep running copies distinct across any number of leaders
                string instrument = ContractMap.Canonical(ev.Instrument);
                // Contracts are compared by canonical name, and only Remote tabs receive relay
                // orders.
                var tabs = Tabs().Where(t => t.Mode == TabMode.Remote && ContractMap.Canonical(t.Instrument) == instrument).ToList();
                var pass = tabs.Where(t => t.ReceiveRemote).ToList();
                if (pass.Count == 0)
                {
                    // Fill events that are ignored are not logged.
                    if (ev.Type != OrderEventType.Fill) Log.Info(tabs.Count > 0
                        ? "Remoto de " + from + " ignorado (recebimento desligado em " + instrument + "): " + ev
                        : "Remoto de " + from + " ignorado (nenhuma aba Remoto em " + instrument + "): " + ev);
                    return;
                }
                Log.Info("Remoto de " + from + ": " + ev + " (atraso " + (Time.NowMs() - ev.TimeUnixMs) + " ms)");
                foreach (var tab in pass)
                {
                    var rows = Executors(tab);
                    work.Add(() => rows.ForEach(r => r.Apply(ev)));
                }
            }
            else if (kind == "positions")
            {
                var snapshot = Json.Serializer.ConvertToType<PositionSnapshot>(data);
                // Each contract is stored as its own snapshot under its canonical name, so a later
                // message about one contract does not erase another.
                foreach (var kv in snapshot.Positions)   // remember under the receiver's name for this contract too
                {
                    string key = ContractMap.Canonical(kv.Key);
                    remoteSnapshots[key] = new PositionSnapshot { Positions = { { key, kv.Value } }, TimeUnixMs = snapshot.TimeUnixMs };
                }
            }
        }

        private void OnPresence(HashSet<string> online)
        {
            // A target missing from the online set is marked offline.
            foreach (var tab in Tabs())
                foreach (var target in tab.RemoteTargets.ToList()) target.Online = online.Contains(target.RemoteId);
        }

        private void SendToTargets(InstrumentTab tab, string kind, object data)
        {
            // The field is read once into a local so a concurrent Reconcile disposing or replacing
            // the client cannot change it during this call.
            var client = relay;
            if (client == null) return;
            // Only enabled targets with a valid id receive the message; nothing is sent when none
            // are left.
            var ids = tab.RemoteTargets.ToList().Where(t => t.Enabled && Identity.IsValidId(t.RemoteId)).Select(t => t.RemoteId).ToList();
            if (ids.Count > 0) client.Send(kind, ids, data);
        }

        /// <summary>
        /// Every 2 s, sends each Local tab's leader quantity for its contract to that tab's targets
        /// and asks the relay which targets are online.
        /// </summary>
        private void RemoteTick()
        {
            try
            {
                var client = relay;
                if (client == null) return;
                var watched = new HashSet<string>();
                foreach (var tab in Tabs().Where(t => t.Mode == TabMode.Local))
                {
                    LeaderMonitor monitor;
                    lock (Sync) monitors.TryGetValue(tab.LeaderAccount ?? "", out monitor);
                    if (monitor != null && !string.IsNullOrEmpty(tab.Instrument))
                    {
                        var snapshot = monitor.Snapshot();
                        // A contract missing from the leader snapshot sends 0, so the receivers
                        // see the leader as flat and not stale.
                        int quantity; snapshot.Positions.TryGetValue(ContractMap.Canonical(tab.Instrument), out quantity);
                        // Sent under the tab's own contract name; the receiver turns it into its
                        // canonical name.
                        SendToTargets(tab, "positions", new PositionSnapshot { Positions = { { tab.Instrument, quantity } }, TimeUnixMs = snapshot.TimeUnixMs });
                    }
                    // Presence is asked for every valid target id, enabled or not, so the online
                    // flag shown for disabled targets stays current.
                    foreach (var target in tab.RemoteTargets.ToList()) if (Identity.IsValidId(target.RemoteId)) watched.Add(target.RemoteId);
                }
                client.QueryPresence(watched);
            }
            catch (Exception e) { Log.Warn("Remoto: " + e.Message); }
        }

        /// <summary>
        /// Compares each enabled follower's position with the leader's scaled quantity and sets the
        /// Divergent flag; with the first argument true it also cancels the copies of filled leader
        /// orders and brings the position to the expected size.
        /// </summary>
        private void Audit(bool fix, InstrumentTab only = null)
        {
            foreach (var tab in Tabs().Where(t => only == null || t == only))
            {
                if (string.IsNullOrEmpty(tab.Instrument)) continue;
                string instrument = ContractMap.Canonical(tab.Instrument);
                int leaderQuantity;
                if (tab.Mode == TabMode.Local)
                {
                    LeaderMonitor monitor; lock (Sync) monitors.TryGetValue(tab.LeaderAccount ?? "", out monitor);
                    if (monitor == null) continue;
                    // A contract missing from the leader snapshot leaves leaderQuantity at 0, so
                    // the expected follower position is flat.
                    monitor.Snapshot().Positions.TryGetValue(instrument, out leaderQuantity);
                }
                else
                {
                    PositionSnapshot snapshot;
                    // A remote snapshot older than 15000 ms, or missing, is not trusted:
                    // divergence is cleared and the tab is skipped rather than corrected against
                    // old data.
                    if (!remoteSnapshots.TryGetValue(instrument, out snapshot) || Time.NowMs() - snapshot.TimeUnixMs > 15000)
                    { foreach (var row in tab.Followers.ToList()) row.Divergent = false; continue; }
                    snapshot.Positions.TryGetValue(instrument, out leaderQuantity);
                }
                foreach (var executor in Executors(tab))
                {
                    var row = executor.Row;
                    // Disabled rows are never marked divergent.
                    if (!row.Enabled) { row.Divergent = false; continue; }
                    var account = FollowerExecutor.FindAccount(row.Account);
                    var followerInstrument = executor.MapInstrument(tab.Instrument);
                    if (account == null || followerInstrument == null) continue;
                    // Expected is signed: if ScaleQuantity(3) returns 2 for a leader at -3 and the
                    // row is reversed, expected is 2 * -1 * -1 = 2, a long position of 2.
                    int expected = leaderQuantity == 0 ? 0 : executor.ScaleQuantity(Math.Abs(leaderQuantity)) * Math.Sign(leaderQuantity) * (row.Reverse ? -1 : 1);
                    int actual = 0;
                    lock (account.Positions)
                    {
                        var p = account.Positions.FirstOrDefault(x => x.Instrument == followerInstrument);
                        // Actual is the signed net of the first position found on the mapped
                        // contract: long is positive, short is negative, flat is 0.
                        if (p != null && p.MarketPosition != MarketPosition.Flat) actual = p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity;
                    }
                    row.Divergent = actual != expected;
                    if (fix && actual != expected)
                    {
                        // Cancel the copies whose leader order already executed, then sync the position.
                        int cancelled = executor.CancelCopiesOfFilledOrders(account);
                        if (cancelled > 0) Log.Info(row.Account + ": " + cancelled + " ordem(ns) pendente(s) cuja ordem da líder já executou foram canceladas antes de sincronizar");
                        // SyncTo gets both signed sizes and decides the order that takes the
                        // position from actual to expected.
                        executor.SyncTo(followerInstrument, actual, expected);
                    }
                }
            }
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot cause a null call.
        /// </summary>
        private void SetRelayStatus(string status) { RelayStatus = status; var handler = RelayStatusChanged; if (handler != null) handler(status); }

        private void WorkLoop()
        {
            // The single consumer of the work collection; the loop ends once CompleteAdding was
            // called and the queue is empty.
            foreach (var action in work.GetConsumingEnumerable())
            {
                Action urgentAction;
                while (urgent.TryDequeue(out urgentAction)) Run(urgentAction);   // urgent actions run first
                Run(action);
            }
        }

        private static void Run(Action action)
        {
            // Each failure is logged and swallowed, so one failing item cannot end the worker
            // thread and stop all later copying.
            try { action(); }
            catch (Exception e) { Log.Error("Erro interno: " + e); }
        }
    }
}
