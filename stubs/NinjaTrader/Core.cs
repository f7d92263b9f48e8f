// Stand-in for NinjaTrader 8's NinjaTrader.Core API, which can't be had here. Not the platform's code;
// only the members SolsaVan calls. The host sets UserDataDir, the folder the add-on keeps its files in.
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);

        public static DateTime Now { get { return DateTime.Now; } }

        public static bool IsApplicationExiting { get; set; }

        /// <summary>The platform hands out one of its UI dispatchers; here it is the calling thread's.</summary>
        public static Dispatcher RandomDispatcher { get { return Dispatcher.CurrentDispatcher; } }

        public static string UserDataDir { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");
    }

    /// <summary>Shows an enum's values in the property grid.</summary>
    public class CoreEnumConverter : EnumConverter
    {
        public CoreEnumConverter(Type type) : base(type) { }
    }
}
