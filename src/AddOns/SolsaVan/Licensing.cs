/*
 * The licence: whether this machine's ID may open positions with copies. Licensing holds the current
 * status for the executors and the status bar, and creates the one provider, which asks the licence
 * server: the relay server, which knows each ID's licence. Until the server has answered Allowed the
 * state is Pending or Expired, and FollowerExecutor only lets closing copies through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	public sealed class LicenseStatus
	{
		public LicenseStatus(LicenseState state, string message)
		{
			State = state;
			Message = message ?? "";
		}

		public LicenseState State { get; private set; }
		/// <summary>Shown as it is in the status bar; never null.</summary>
		public string Message { get; private set; }

		public override string ToString() { return State + (Message.Length > 0 ? " (" + Message + ")" : ""); }
	}

	internal static class Licensing
	{
		private static readonly object Gate = new object();
		private static ILicenseProvider provider;

		public static LicenseStatus Status { get; private set; } = new LicenseStatus(LicenseState.Pending, "Licença: verificando…");
		public static bool CanOpen { get { return Status.State == LicenseState.Allowed; } }
		/// <summary>Raised on any thread when the status changes.</summary>
		public static event Action Changed;

		public static void Start(Identity identity, AppSettings settings)
		{
			lock (Gate)
			{
				Stop();
				provider = new RelayLicenseProvider();
				provider.StatusChanged += OnProviderChanged;
				OnProviderChanged();
				provider.Start(identity, settings);
			}
		}

		public static void Stop()
		{
			lock (Gate)
			{
				if (provider == null) return;
				provider.StatusChanged -= OnProviderChanged;
				provider.Dispose();
				provider = null;
			}
		}

		private static void OnProviderChanged()
		{
			var current = provider;
			if (current == null) return;
			LicenseStatus status = current.Status;
			Status = status;
			Log.Info("Licença (" + current.Name + "): " + status);
			var handler = Changed;
			if (handler != null) handler();
		}
	}

	/// <summary>Asks the relay server, over HTTP, for this ID's licence: GET /license on the relay's host with the
	/// ID and secret in the headers RelayClient uses, answered {"state": "Allowed" | "Pending" | "Expired", "message": "…"}.
	/// Asked again every few minutes; while it asks, when the server can't be reached, or when no relay address is set, the state is Pending.</summary>
	internal sealed class RelayLicenseProvider : ILicenseProvider
	{
		private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
		private Timer timer;
		private Identity identity;
		private string url;

		public LicenseStatus Status { get; private set; } = new LicenseStatus(LicenseState.Pending, "Licença: verificando…");
		public string Name { get { return "servidor relay"; } }
		public event Action StatusChanged;

		public void Start(Identity identity, AppSettings settings)
		{
			this.identity = identity;
			// A machine that only copies locally has no relay address: nothing is asked, and the licence stays Pending.
			if (string.IsNullOrWhiteSpace(settings.RelayUrl))
			{
				Status = new LicenseStatus(LicenseState.Pending, "Licença: nenhum servidor de licença configurado");
				var handler = StatusChanged;
				if (handler != null) handler();
				return;
			}
			url = LicenseUrl(settings.RelayUrl);
			timer = new Timer(_ => Check(), null, TimeSpan.Zero, Interval);
		}

		public void Dispose()
		{
			if (timer != null) timer.Dispose();
		}

		/// <summary>The relay's host with the web scheme: ws://h:p/ws gives http://h:p/license, wss gives https.</summary>
		private static string LicenseUrl(string relayUrl)
		{
			var relay = new UriBuilder(relayUrl);
			relay.Scheme = relay.Scheme == "wss" ? "https" : relay.Scheme == "ws" ? "http" : relay.Scheme;
			relay.Path = "/license";
			return relay.Uri.AbsoluteUri;
		}

		private void Check()
		{
			LicenseStatus status;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Timeout = 15000;
				request.Headers["X-RK-Id"] = identity.RemoteId;
				request.Headers["X-RK-Secret"] = identity.Secret;
				string json;
				using (var response = request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream())) json = reader.ReadToEnd();
				var answer = Json.Serializer.Deserialize<Dictionary<string, object>>(json);
				object state, message;
				answer.TryGetValue("state", out state);
				answer.TryGetValue("message", out message);
				status = new LicenseStatus((LicenseState)Enum.Parse(typeof(LicenseState), (string)state), message as string);
			}
			catch (Exception e)
			{
				status = new LicenseStatus(LicenseState.Pending, "Licença: servidor inacessível (" + e.Message + ")");
			}
			Status = status;
			var handler = StatusChanged;
			if (handler != null) handler();
		}
	}
}
