/*
 * This machine's remote identity: the ID other machines type to send it orders ("@RK-XXXX-XXXX-XXXX")
 * and the secret it proves that ID with to the relay. SettingsStore keeps it in its own file beside
 * the settings and makes it on first start. Regenerate replaces both in the same object, so the engine
 * and the relay client, which hold it, use the new ones.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	public class Identity
	{
		/// <summary>Letters and digits that can't be mistaken for one another when an ID is read aloud or typed.</summary>
		private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
		private static readonly Regex IdFormat = new Regex("^@RK-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");

		public string RemoteId { get; set; }
		public string Secret { get; set; }

		/// <summary>A new random ID and secret in place of the old ones.</summary>
		public void Regenerate()
		{
			byte[] bytes = new byte[12 + 32];
			using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
			string chars = new string(bytes.Take(12).Select(b => Alphabet[b % Alphabet.Length]).ToArray());
			RemoteId = "@RK-" + chars.Substring(0, 4) + "-" + chars.Substring(4, 4) + "-" + chars.Substring(8, 4);
			Secret = BitConverter.ToString(bytes, 12).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>What the user typed, as an ID: trimmed, upper case, with the leading @ supplied.</summary>
		public static string Normalize(string text)
		{
			string id = (text ?? "").Trim().ToUpperInvariant();
			return id.StartsWith("@", StringComparison.Ordinal) ? id : "@" + id;
		}

		public static bool IsValidId(string id) { return id != null && IdFormat.IsMatch(id); }
	}
}
