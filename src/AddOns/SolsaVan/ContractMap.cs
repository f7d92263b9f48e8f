/*
 * Contract names: their root, the mini/micro twin a "Cruzar" row trades instead, and one canonical
 * spelling so that names from the leader, the relay and the tab compare equal.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	internal static class ContractMap
	{
		/// <summary>Each root with its twin, both ways: ES with MES, NQ with MNQ and so on.</summary>
		private static readonly Dictionary<string, string> Twins = new Dictionary<string, string>();

		static ContractMap()
		{
			string[,] pairs = { { "ES", "MES" }, { "NQ", "MNQ" }, { "YM", "MYM" }, { "RTY", "M2K" }, { "CL", "MCL" }, { "GC", "MGC" } };
			for (int i = 0; i < pairs.GetLength(0); i++)
			{
				Twins[pairs[i, 0]] = pairs[i, 1];
				Twins[pairs[i, 1]] = pairs[i, 0];
			}
		}

		/// <summary>Upper case, single spaces, no padding: " es  03-27" gives "ES 03-27"; null gives "".</summary>
		public static string Canonical(string name)
		{
			return string.Join(" ", (name ?? "").ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>"ES" of "ES 03-27".</summary>
		public static string Root(string name)
		{
			string canonical = Canonical(name);
			int space = canonical.IndexOf(' ');
			return space < 0 ? canonical : canonical.Substring(0, space);
		}

		/// <summary>The twin root, or null when the root has none.</summary>
		public static string CrossRoot(string root)
		{
			string twin;
			return Twins.TryGetValue(Canonical(root), out twin) ? twin : null;
		}

		/// <summary>The same contract on the twin root ("MES 03-27" for "ES 03-27"), or null without a twin.</summary>
		public static string Cross(string name)
		{
			string root = Root(name), twin = CrossRoot(root);
			return twin == null ? null : twin + Canonical(name).Substring(root.Length);
		}

		public static bool Same(string a, string b)
		{
			string canonical = Canonical(a);
			return canonical.Length > 0 && canonical == Canonical(b);
		}
	}
}
