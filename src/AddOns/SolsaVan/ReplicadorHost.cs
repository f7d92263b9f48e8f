/*
 * Starts and stops the add-on for the platform, and holds what every window shares: the settings,
 * the identity, the licence check and the one ReplicationEngine. Edits go through SaveAndApply, so the
 * file and the running engine follow them at once.
 */
using System;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	internal static class ReplicadorHost
	{
		private static Identity identity;

		public static AppSettings Settings { get; private set; }
		public static ReplicationEngine Engine { get; private set; }

		public static void Start()
		{
			Settings = SettingsStore.Load();
			identity = SettingsStore.LoadIdentity();
			Log.Info("SolsaVan iniciado: " + Settings.Tabs.Count + " aba(s), meu ID " + identity.RemoteId);
			Licensing.Start(identity, Settings);
			Engine = new ReplicationEngine(Settings, identity);
		}

		public static void Stop()
		{
			if (Engine != null) Engine.Dispose();
			Engine = null;
			Licensing.Stop();
			Log.Info("SolsaVan encerrado");
		}

		/// <summary>Writes the settings and brings monitors, subscriptions and the relay in line with them.</summary>
		public static void SaveAndApply()
		{
			try { lock (Engine.Sync) SettingsStore.Save(Settings); }
			catch (Exception e) { Log.Error("Falha ao salvar configurações: " + e.Message); }
			Engine.Reconcile();
		}

		/// <summary>A new remote ID and secret in the identity the engine holds: the relay reconnects under it and
		/// the licence is checked for it.</summary>
		public static void RegenerateIdentity()
		{
			string old = identity.RemoteId;
			lock (Engine.Sync) identity.Regenerate();
			try { SettingsStore.Save(identity); }
			catch (Exception e) { Log.Error("Falha ao salvar o novo ID: " + e.Message); }
			Log.Info("Novo ID remoto: " + identity.RemoteId + " (era " + old + ")");
			Licensing.Start(identity, Settings);
			Engine.Reconcile();
		}
	}
}
