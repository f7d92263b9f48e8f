// Stand-in for NinjaTrader 8's WPF API (NinjaTrader.Gui.*), which can't be had here. Not the
// platform's code; only the members SolsaVan calls. WPF does not run on this machine: these types
// only let the add-on's window code compile.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.Gui.Tools
{
    /// <summary>The platform's window base: a Window whose title is the Caption.</summary>
    public class NTWindow : System.Windows.Window
    {
        public string Caption { get { return Title; } set { Title = value; } }
    }

    /// <summary>A window that the platform saves in and restores from the workspace file.</summary>
    public interface IWorkspacePersistence
    {
        void Restore(XDocument document, XElement element);
        void Save(XDocument document, XElement element);
        WorkspaceOptions WorkspaceOptions { get; set; }
    }

    public class WorkspaceOptions
    {
        public WorkspaceOptions(string name, IWorkspacePersistence owner) { Name = name; Owner = owner; }

        public string Name { get; private set; }
        public IWorkspacePersistence Owner { get; private set; }
    }

    /// <summary>Picks a contract: here a box where its full name is typed and confirmed with Enter or by leaving it.</summary>
    public class InstrumentSelector : TextBox
    {
        private Instrument instrument;

        public InstrumentSelector()
        {
            LostFocus += OnPick;
            KeyDown += OnKey;
        }

        public Instrument Instrument
        {
            get { return instrument; }
            set { instrument = value; Text = value == null ? "" : value.FullName; }
        }

        public event EventHandler InstrumentChanged;

        public void Cleanup()
        {
            LostFocus -= OnPick;
            KeyDown -= OnKey;
        }

        private void OnKey(object sender, KeyEventArgs e) { if (e.Key == Key.Return) OnPick(sender, e); }

        private void OnPick(object sender, EventArgs e)
        {
            Instrument picked = string.IsNullOrWhiteSpace(Text) ? null : Instrument.GetInstrument(Text);
            if (picked == instrument) return;
            Instrument = picked;
            InstrumentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NTMenuItem : MenuItem { }
}

namespace NinjaTrader.Gui
{
    /// <summary>The platform's main window, whose menus add-ons find by automation ID.</summary>
    public class ControlCenter : Tools.NTWindow
    {
        /// <summary>The first element in the window's logical tree with that automation ID, or null.</summary>
        public DependencyObject FindFirst(string automationId) { return Find(this, automationId); }

        private static DependencyObject Find(DependencyObject element, string automationId)
        {
            if (AutomationProperties.GetAutomationId(element) == automationId) return element;
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            {
                DependencyObject found = Find(child, automationId);
                if (found != null) return found;
            }
            return null;
        }
    }
}

namespace NinjaTrader.Gui.Chart
{
    /// <summary>Empty: the add-on's files only name this namespace in a using.</summary>
    public class ChartControl { }
}

namespace NinjaTrader.Gui.NinjaScript
{
    /// <summary>Empty: the add-on's files only name this namespace in a using.</summary>
    public class AddOnPage { }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>Empty: the add-on's files only name this namespace in a using.</summary>
    public class Indicator { }
}
