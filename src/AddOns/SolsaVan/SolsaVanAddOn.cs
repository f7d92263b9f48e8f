/*
 * The class NinjaTrader loads. It starts ReplicadorHost when the platform sets the add-on going (not
 * at SetDefaults, which also runs just to list add-ons) and stops it when the instance that started it
 * terminates. Its window hook adds "SolsaVan" to the Control Center's New menu.
 */
using System;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	public class SolsaVanAddOn : AddOnBase
	{
		private static SolsaVanAddOn running;
		private NTMenuItem newMenu, openItem;

		protected override void OnStateChange()
		{
			if (State == State.Active && running == null)
			{
				running = this;
				ReplicadorHost.Start();
			}
			else if (State == State.Terminated && running == this)
			{
				ReplicadorHost.Stop();
				running = null;
			}
		}

		protected override void OnWindowCreated(Window window)
		{
			ControlCenter controlCenter = window as ControlCenter;
			if (controlCenter == null) return;
			NTMenuItem menu = controlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
			if (menu == null) return;
			newMenu = menu;
			openItem = new NTMenuItem { Header = "SolsaVan" };
			openItem.Click += (s, e) => Core.Globals.RandomDispatcher.BeginInvoke(new Action(() => new ReplicadorWindow().Show()));
			newMenu.Items.Add(openItem);
		}

		protected override void OnWindowDestroyed(Window window)
		{
			if (openItem == null || !(window is ControlCenter)) return;
			newMenu.Items.Remove(openItem);
			newMenu = openItem = null;
		}
	}
}
