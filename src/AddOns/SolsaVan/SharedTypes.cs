/*
 * Declares the enums, a license-provider contract and relay connection constants that the SolsaVan
 * add-on shares; nothing here runs on its own.
 */
#region Using declarations
using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Attribute = System.Attribute;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	public enum CopyMethod { ExactQuantity, Ratio }
	public enum OrderEventType { New, Change, Cancel, Flatten, Fill }
	public enum TabMode { Local, Remote }

	/// <summary>
	/// Implementations are started with an identity and app settings, expose a current Status and
	/// raise StatusChanged; being IDisposable, they must be disposed by whoever owns them.
	/// </summary>
	internal interface ILicenseProvider : IDisposable
	{
		LicenseStatus Status { get; }
		string Name { get; }
		void Start(Identity identity, AppSettings settings);
		event Action StatusChanged;
	}

	public enum LicenseState { Allowed, Pending, Expired }

	internal static class RelayConfig
	{
		/// <summary>
		/// These are compile-time constants, so their values are built into each place that uses
		/// them.
		/// </summary>
		public const string ServerUrl = "wss://relay.example/ws";
		public const string AccessKey = "YOUR_ACCESS_KEY";
	}

}
