/*
 * The settings the add-on keeps: the tabs with their follower rows and remote targets, the audit and
 * conversion times, and the relay address. SettingsStore writes them, and the identity beside them,
 * as plain XML under the host's user data folder. Properties that only show live state carry
 * XmlIgnore, so a saved file holds what the user set and nothing the platform reports. Every model
 * object raises PropertyChanged for its own properties and for the ones derived from them; the worker
 * thread sets Status, Divergent and Enabled, so handlers must not assume the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	public class AppSettings
	{
		public List<InstrumentTab> Tabs { get; set; } = new List<InstrumentTab>();
		/// <summary>Seconds between position audits; 0 turns the audit off.</summary>
		public int AuditSeconds { get; set; } = 10;
		/// <summary>Seconds a copy may stay unfilled after its leader order filled (0.5 to 60).</summary>
		public double ConvertAfterSeconds { get; set; } = 2;
		public string RelayUrl { get; set; } = RelayConfig.ServerUrl;
		public string RelayKey { get; set; } = RelayConfig.AccessKey;
	}

	/// <summary>Raises PropertyChanged for a property and for the ones derived from it.</summary>
	public abstract class Notifier : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void Set<T>(ref T field, T value, string name, params string[] derived)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;
			var handler = PropertyChanged;
			if (handler == null) return;
			handler(this, new PropertyChangedEventArgs(name));
			foreach (string other in derived) handler(this, new PropertyChangedEventArgs(other));
		}
	}

	/// <summary>One tab: a contract, where its orders come from, and who copies them.</summary>
	public class InstrumentTab : Notifier
	{
		private string instrument = "", leaderAccount;
		private TabMode mode;
		private CopyMethod method;
		private bool receiveRemote = true;
		private double targetsHeight;

		/// <summary>Made once per tab and kept; the workspace and the executors key on it.</summary>
		public string Id { get; set; } = Guid.NewGuid().ToString("N");
		public string WindowId { get; set; }
		/// <summary>When the owning window closed, in Unix ms; 0 while it is open.</summary>
		public long ClosedAt { get; set; }
		/// <summary>The contract's full name; "" when cleared.</summary>
		public string Instrument { get { return instrument; } set { Set(ref instrument, value ?? "", "Instrument", "Header"); } }
		public TabMode Mode { get { return mode; } set { Set(ref mode, value, "Mode", "ModeLabel"); } }
		public string LeaderAccount { get { return leaderAccount; } set { Set(ref leaderAccount, value, "LeaderAccount"); } }
		public CopyMethod Method { get { return method; } set { Set(ref method, value, "Method"); } }
		public bool ReceiveRemote { get { return receiveRemote; } set { Set(ref receiveRemote, value, "ReceiveRemote"); } }
		/// <summary>Pixel height of the remote followers list; 0 = automatic.</summary>
		public double TargetsHeight { get { return targetsHeight; } set { Set(ref targetsHeight, value, "TargetsHeight"); } }
		public List<FollowerRow> Followers { get; set; } = new List<FollowerRow>();
		public List<RemoteTarget> RemoteTargets { get; set; } = new List<RemoteTarget>();

		public string Header { get { return instrument.Length > 0 ? instrument : "Nova aba"; } }
		public string ModeLabel { get { return mode == TabMode.Remote ? "Remoto" : "Espelho"; } }

		/// <summary>A copy owned by that window, with a new Id: the same settings, rows and targets, each switched
		/// off, so the copy never trades twice what this tab already trades.</summary>
		public InstrumentTab Duplicate(string windowId)
		{
			return new InstrumentTab
			{
				WindowId = windowId, Instrument = instrument, Mode = mode, LeaderAccount = leaderAccount, Method = method,
				ReceiveRemote = receiveRemote, TargetsHeight = targetsHeight,
				Followers = Followers.Select(r => new FollowerRow
				{
					Account = r.Account, Ratio = r.Ratio, MarketOnly = r.MarketOnly, ConvertToMarket = r.ConvertToMarket, Cross = r.Cross,
					Reverse = r.Reverse, RiskEnabled = r.RiskEnabled, MaxDailyLoss = r.MaxDailyLoss
				}).ToList(),
				RemoteTargets = RemoteTargets.Select(t => new RemoteTarget { RemoteId = t.RemoteId, Description = t.Description }).ToList()
			};
		}
	}

	/// <summary>One follower account in a tab: what the user set, and what the grid shows live.</summary>
	public class FollowerRow : Notifier
	{
		private string account, status = "", crossTarget = "", side = "";
		private bool enabled, marketOnly, convertToMarket, cross, reverse, riskEnabled, divergent;
		private double ratio = 1, maxDailyLoss, avgPrice, pnl;
		private int position, orders;

		/// <summary>Status texts that report a failure; the grid paints them in the negative colour.</summary>
		private static readonly string[] Failures =
			{ "Erro", "Bloqueada", "Desconectada", "Desligada", "Instrumento inválido", "Stop recusado: posição sem stop" };

		public string Account { get { return account; } set { Set(ref account, value, "Account"); } }
		public bool Enabled { get { return enabled; } set { Set(ref enabled, value, "Enabled"); } }
		public double Ratio { get { return ratio; } set { Set(ref ratio, value, "Ratio"); } }
		public bool MarketOnly { get { return marketOnly; } set { Set(ref marketOnly, value, "MarketOnly"); } }
		public bool ConvertToMarket { get { return convertToMarket; } set { Set(ref convertToMarket, value, "ConvertToMarket"); } }
		public bool Cross { get { return cross; } set { Set(ref cross, value, "Cross"); } }
		public bool Reverse { get { return reverse; } set { Set(ref reverse, value, "Reverse"); } }
		public bool RiskEnabled { get { return riskEnabled; } set { Set(ref riskEnabled, value, "RiskEnabled", "RiskSummary"); } }
		public double MaxDailyLoss { get { return maxDailyLoss; } set { Set(ref maxDailyLoss, value, "MaxDailyLoss", "RiskSummary"); } }

		[XmlIgnore] public string Status { get { return status; } set { Set(ref status, value ?? "", "Status", "StatusLevel"); } }
		[XmlIgnore] public bool Divergent { get { return divergent; } set { Set(ref divergent, value, "Divergent"); } }
		[XmlIgnore] public string CrossTarget { get { return crossTarget; } set { Set(ref crossTarget, value, "CrossTarget"); } }
		[XmlIgnore] public string Side { get { return side; } set { Set(ref side, value, "Side"); } }
		[XmlIgnore] public int Position { get { return position; } set { Set(ref position, value, "Position"); } }
		[XmlIgnore] public int Orders { get { return orders; } set { Set(ref orders, value, "Orders"); } }
		[XmlIgnore] public double AvgPrice { get { return avgPrice; } set { Set(ref avgPrice, value, "AvgPrice"); } }
		[XmlIgnore] public double PnL { get { return pnl; } set { Set(ref pnl, value, "PnL", "PnLSign"); } }

		public string RiskSummary { get { return riskEnabled ? "-$ " + maxDailyLoss.ToString("#,0.##") + "/dia" : "Sem limite"; } }
		public int PnLSign { get { return Math.Sign(Math.Round(pnl, 2)); } }
		/// <summary>1 for an "OK …" status, -1 for a failure, 0 for anything else.</summary>
		public int StatusLevel
		{
			get { return status.StartsWith("OK", StringComparison.Ordinal) ? 1 : Failures.Any(f => status.StartsWith(f, StringComparison.Ordinal)) ? -1 : 0; }
		}
	}

	/// <summary>Another machine, by its remote ID, that receives a Local tab's orders through the relay.</summary>
	public class RemoteTarget : Notifier
	{
		private string remoteId, description;
		private bool enabled, online;

		public string RemoteId { get { return remoteId; } set { Set(ref remoteId, value, "RemoteId"); } }
		public bool Enabled { get { return enabled; } set { Set(ref enabled, value, "Enabled", "Unreachable"); } }
		public string Description { get { return description; } set { Set(ref description, value, "Description"); } }
		[XmlIgnore] public bool Online { get { return online; } set { Set(ref online, value, "Online", "Unreachable"); } }
		/// <summary>Switched on but offline: it gets nothing until it is back.</summary>
		public bool Unreachable { get { return enabled && !online; } }
	}

	/// <summary>Reads and writes the settings file and the identity file, as XML, in the add-on's folder under
	/// the host's user data folder. A missing settings file gives the defaults; a missing identity is made and kept.</summary>
	internal static class SettingsStore
	{
		private static readonly XmlSerializer SettingsXml = new XmlSerializer(typeof(AppSettings));
		private static readonly XmlSerializer IdentityXml = new XmlSerializer(typeof(Identity));

		public static string Folder { get { return Path.Combine(Globals.UserDataDir, "SolsaVan"); } }
		private static string SettingsPath { get { return Path.Combine(Folder, "settings.xml"); } }
		private static string IdentityPath { get { return Path.Combine(Folder, "identity.xml"); } }

		public static AppSettings Load() { return Read<AppSettings>(SettingsXml, SettingsPath) ?? new AppSettings(); }

		public static void Save(AppSettings settings) { Write(SettingsXml, SettingsPath, settings); }

		public static Identity LoadIdentity()
		{
			Identity identity = Read<Identity>(IdentityXml, IdentityPath);
			if (identity != null) return identity;
			identity = new Identity();
			identity.Regenerate();
			Save(identity);
			return identity;
		}

		public static void Save(Identity identity) { Write(IdentityXml, IdentityPath, identity); }

		private static T Read<T>(XmlSerializer serializer, string path) where T : class
		{
			if (!File.Exists(path)) return null;
			using (var stream = File.OpenRead(path)) return (T)serializer.Deserialize(stream);
		}

		// Written beside the file first and then put in its place, so a failed write never leaves half a file.
		private static void Write(XmlSerializer serializer, string path, object value)
		{
			Directory.CreateDirectory(Folder);
			string temp = path + ".tmp";
			using (var stream = File.Create(temp)) serializer.Serialize(stream, value);
			if (File.Exists(path)) File.Replace(temp, path, null);
			else File.Move(temp, path);
		}
	}
}
