// The example: a console program that stands in for NinjaTrader, which isn't here (and whose WPF
// window can't run). It does the host's part and no more: it sets the user data folder from its
// argument (one folder per "machine"), makes a few contracts with prices and connected accounts, and
// starts ReplicadorHost as the add-on class does; the tabs come from that folder's settings file.
// Then it reads commands, one a line, from standard input (typed or piped); "help" lists them. The
// window's buttons are the engine calls the window makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.SolsaVan;

namespace SolsaVanHost
{
    /// <summary>
    /// Program starts the add-on by calling ReplicadorHost.Start and Stop itself, so
    /// SolsaVanAddOn's OnStateChange and its window hooks never run here. NinjaTrader would set the
    /// add-on's State and call those hooks, which also adds the SolsaVan item to the Control
    /// Center's New menu.
    /// </summary>
    internal static class Program
    {
        private const string Help = @"comandos:
  order <conta> buy|sell <qtd> <raiz> [market | limit <preço> | stop <preço>] [oco=<id>] [name=<nome>]
  change <n> [qty=<qtd>] [price=<preço>]     cancel <n>         (n: o número que order mostrou)
  tick <raiz> <preço>                         connect <conta>    disconnect <conta>
  flatten <aba>   (Zerar tudo)     flatten <aba> <conta>   (✕)     sync <aba>   (Sincronizar posições)
  on <aba> <conta> | off <aba> <conta>   (LED da linha)     show     wait <segundos>     quit
  <raiz>: ES, MES, NQ ou MNQ (contratos 03-27); <aba>: 1 para a primeira aba";

        private static readonly List<Order> placed = new List<Order>();

        private static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("uso: SolsaVanHost.exe <pasta de dados do usuário>"); return 2; }
            NinjaTrader.Core.Globals.UserDataDir = args[0];
            foreach (var contract in new[] { Tuple.Create("ES", 50.0, 5000.0), Tuple.Create("MES", 5.0, 5000.0), Tuple.Create("NQ", 20.0, 18000.0), Tuple.Create("MNQ", 2.0, 18000.0) })
                Instrument.Register(contract.Item1 + " 03-27", contract.Item2).MarketData.Tick(contract.Item3);
            foreach (string name in new[] { "Sim101", "Sim102", "Sim103" }) new Account(name);
            ReplicadorHost.Start();
            Console.WriteLine("SolsaVan iniciado em " + args[0] + "; meu ID " + ReplicadorHost.Engine.Identity.RemoteId + "; log em " + Log.Folder);
            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                try { Run(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { Console.WriteLine("erro: " + e.Message); }
            }
            ReplicadorHost.Stop();
            return 0;
        }

        private static void Run(string[] w)
        {
            var engine = ReplicadorHost.Engine;
            switch (w[0])
            {
                case "order": PlaceOrder(w); break;
                case "change":
                    Order changed = placed[int.Parse(w[1]) - 1];
                    foreach (string option in w.Skip(2))
                    {
                        if (option.StartsWith("qty=")) changed.QuantityChanged = int.Parse(option.Substring(4));
                        else if (changed.OrderType == OrderType.Limit) changed.LimitPriceChanged = Price(option.Substring(6));
                        else changed.StopPriceChanged = Price(option.Substring(6));
                    }
                    AccountOf(changed).Change(new[] { changed });
                    break;
                case "cancel": Order cancelled = placed[int.Parse(w[1]) - 1]; AccountOf(cancelled).Cancel(new[] { cancelled }); break;
                case "tick": Contract(w[1]).MarketData.Tick(Price(w[2])); break;
                case "connect": FindAccount(w[1]).ConnectionStatus = ConnectionStatus.Connected; break;
                case "disconnect": FindAccount(w[1]).ConnectionStatus = ConnectionStatus.Disconnected; break;
                case "flatten":
                    if (w.Length > 2) engine.FlattenRow(Tab(w[1]), RowOf(Tab(w[1]), w[2]));
                    else engine.FlattenTab(Tab(w[1]));
                    break;
                case "sync": engine.SyncPositions(Tab(w[1])); break;
                case "on":
                case "off":
                    RowOf(Tab(w[1]), w[2]).Enabled = w[0] == "on";
                    ReplicadorHost.SaveAndApply();
                    if (w[0] == "on") engine.AuditSoon();
                    break;
                case "show": Show(); break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(Price(w[1]))); break;
                default: Console.WriteLine(Help); break;
            }
        }

        private static void PlaceOrder(string[] w)
        {
            Account account = FindAccount(w[1]);
            OrderAction action = w[2] == "buy" ? OrderAction.Buy : OrderAction.Sell;
            string kind = w.Length > 5 ? w[5] : "market";
            OrderType type = kind == "limit" ? OrderType.Limit : kind == "stop" ? OrderType.StopMarket : OrderType.Market;
            double price = type == OrderType.Market ? 0 : Price(w[6]);
            string oco = w.Where(x => x.StartsWith("oco=")).Select(x => x.Substring(4)).FirstOrDefault() ?? "";
            string name = w.Where(x => x.StartsWith("name=")).Select(x => x.Substring(5)).FirstOrDefault() ?? "Manual";
            Order order = account.CreateOrder(Contract(w[4]), action, type, OrderEntry.Manual, TimeInForce.Day, int.Parse(w[3]),
                type == OrderType.Limit ? price : 0, type == OrderType.StopMarket ? price : 0, oco, name, NinjaTrader.Core.Globals.MaxDate, null);
            placed.Add(order);
            account.Submit(new[] { order });
            Console.WriteLine("ordem " + placed.Count + ": " + Describe(order));
        }

        private static void Show()
        {
            var engine = ReplicadorHost.Engine;
            Console.WriteLine("Relay: " + engine.RelayStatus + " | Licença: " + Licensing.Status + " | Meu ID: " + engine.Identity.RemoteId);
            List<Account> accounts;
            lock (Account.All) accounts = Account.All.ToList();
            foreach (Account account in accounts)
            {
                string positions, orders;
                lock (account.Positions)
                    positions = string.Join(", ", account.Positions.Select(p => p.Instrument.FullName + " " + (p.MarketPosition == MarketPosition.Long ? "+" : "-") + p.Quantity + " @ " + p.AveragePrice));
                lock (account.Orders)
                    orders = string.Join("; ", account.Orders.Where(o => !Order.IsTerminalState(o.OrderState)).Select(Describe));
                Console.WriteLine("  " + account.Name + " (" + account.ConnectionStatus + "): posições [" + positions + "] ordens [" + orders + "]");
            }
            int index = 0;
            foreach (InstrumentTab tab in ReplicadorHost.Settings.Tabs.ToList())
            {
                Console.WriteLine("aba " + ++index + ": " + tab.Header + " (" + tab.ModeLabel + ")" + (tab.Mode == TabMode.Local ? ", líder " + tab.LeaderAccount : ", receber " + (tab.ReceiveRemote ? "ligado" : "desligado")));
                foreach (FollowerRow row in tab.Followers.ToList())
                    Console.WriteLine("  " + row.Account + " " + (row.Enabled ? "ligada" : "desligada") + (row.Divergent ? ", DIVERGENTE" : "") + ", status: " + row.Status);
                foreach (RemoteTarget target in tab.RemoteTargets.ToList())
                    Console.WriteLine("  remoto " + target.RemoteId + " " + (target.Enabled ? "ligado" : "desligado") + ", " + (target.Online ? "online" : "offline"));
            }
        }

        private static string Describe(Order o)
        {
            return o.OrderAction + " " + o.OrderType + " " + o.Instrument.FullName + " x" + o.Quantity
                + (o.LimitPrice != 0 ? " L=" + o.LimitPrice : "") + (o.StopPrice != 0 ? " S=" + o.StopPrice : "") + " " + o.OrderState + " (" + o.Name + ")";
        }

        private static double Price(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

        private static Instrument Contract(string root)
        {
            return Instrument.GetInstrument(root.ToUpperInvariant() + " 03-27") ?? throw new ArgumentException("contrato desconhecido: " + root);
        }

        private static Account FindAccount(string name) { return FollowerExecutor.FindAccount(name) ?? throw new ArgumentException("conta desconhecida: " + name); }

        private static Account AccountOf(Order order)
        {
            lock (Account.All) return Account.All.First(a => { lock (a.Orders) return a.Orders.Contains(order); });
        }

        private static InstrumentTab Tab(string number) { return ReplicadorHost.Settings.Tabs[int.Parse(number) - 1]; }

        // The window lists a row for every connected account and makes the ones the tab does not have yet.
        private static FollowerRow RowOf(InstrumentTab tab, string account)
        {
            FollowerRow row = tab.Followers.FirstOrDefault(r => r.Account == FindAccount(account).Name);
            if (row != null) return row;
            row = new FollowerRow { Account = account };
            lock (ReplicadorHost.Engine.Sync) tab.Followers.Add(row);
            return row;
        }
    }
}
