/*
 * The add-on's log: one file a day in the log folder, every line time-stamped with its level, and
 * files more than 60 days old deleted on the first line of each day. Any thread may write; a line
 * that can't be written is dropped, because the log is called from the error paths of the worker.
 */
using System;
using System.Globalization;
using System.IO;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	internal static class Log
	{
		public const int KeepDays = 60;
		private const string Prefix = "SolsaVan-";
		private static readonly object Gate = new object();
		private static string prunedDay;   // folder and day of the last pruning

		public static string Folder { get { return Path.Combine(SettingsStore.Folder, "log"); } }

		public static void Info(string message) { Write("INFO ", message); }
		public static void Warn(string message) { Write("AVISO", message); }
		public static void Error(string message) { Write("ERRO ", message); }

		private static void Write(string level, string message)
		{
			DateTime now = DateTime.Now;
			string folder = Folder, day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			try
			{
				lock (Gate)
				{
					Directory.CreateDirectory(folder);
					if (prunedDay != folder + day) { Prune(folder, now.Date); prunedDay = folder + day; }
					File.AppendAllText(Path.Combine(folder, Prefix + day + ".log"),
						now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine);
				}
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		private static void Prune(string folder, DateTime today)
		{
			foreach (string file in Directory.GetFiles(folder, Prefix + "*.log"))
			{
				DateTime day;
				if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file).Substring(Prefix.Length), "yyyy-MM-dd",
						CultureInfo.InvariantCulture, DateTimeStyles.None, out day) && day < today.AddDays(-KeepDays))
					File.Delete(file);
			}
		}
	}
}
