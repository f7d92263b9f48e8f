/*
 * Runs one window of the trade copier, where each tab edits one InstrumentTab from the shared
 * settings.Tabs list. Each tab is tagged with this window's windowId. Restore or the private
 * constructor can fix that id before Loaded; LoadTabs then claims the matching tabs, plus
 * ownerless or orphaned ones, and PlaceWindow sizes the window while it is still cloaked. Every
 * edit calls MarkDirty, which restarts saveTimer so that bursts of changes become a single
 * ReplicadorHost.SaveAndApply. Changes to settings.Tabs run under engine.Sync. The static
 * OpenWindowIds has its own lock, which is always taken before engine.Sync. On close, the tabs get
 * a ClosedAt stamp so a later window can adopt them.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	/// <summary>
	/// Uma JANELA do SolsaVan: barra de status + várias abas com instrumentos.
	/// Abrir mais janelas: "Duplicar em nova janela" no menu da aba.
	/// </summary>
	public class ReplicadorWindow : NTWindow, IWorkspacePersistence
	{
		/// <summary>
		/// Both objects come from ReplicadorHost, so every window shares them. Any change to
		/// settings.Tabs must hold engine.Sync.
		/// </summary>
		private readonly AppSettings settings;
		private readonly ReplicationEngine engine;
		/// <summary>
		/// Holds whether the last applied theme was dark. Activated reapplies the theme only when
		/// the platform background's darkness no longer matches.
		/// </summary>
		private bool dark;

		/// <summary>
		/// Save writes this element and attribute and Restore reads them back, so the names must
		/// stay in step.
		/// </summary>
		private const string AccountsElement = "SolsaVanContas";
		private const string WindowIdAttribute = "Janela";

		private readonly TabControl tabs = new TabControl { Style = Ui.TabControlStyle };
		private readonly Ellipse relayLed = new Ellipse { Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center };
		private readonly TextBlock relayText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
		/// <summary>
		/// A pseudo-tab that always stays last in tabs.Items. Selecting it creates a tab, and
		/// insert positions use Count - 1 to land just before it.
		/// </summary>
		private readonly TabItem plusTab = new TabItem
		{
			Header = new TextBlock { Text = "+", FontSize = 15, Margin = new Thickness(2, -2, 6, 0) },
			ToolTip = "Nova aba de instrumento",
			Style = Ui.TabItemStyle
		};
		private readonly TextBlock licenseText = new TextBlock();
		private readonly Border licenseSep = new Border();
		/// <summary>
		/// Refreshes only the selected view, twice a second.
		/// </summary>
		private readonly DispatcherTimer liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		/// <summary>
		/// Debounces saves, because each MarkDirty restarts it. For example, three edits 200 ms
		/// apart give one save 800 ms after the third edit.
		/// </summary>
		private readonly DispatcherTimer saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
		/// <summary>
		/// Set only by the private duplicate constructor. It holds the source window's bounds.
		/// </summary>
		private Rect? placeNear; // onde abrir (janela de origem ao duplicar)

		public ReplicadorWindow()
		{
			settings = ReplicadorHost.Settings;
			engine = ReplicadorHost.Engine;
			Caption = "SolsaVan - v1.3.3.0";

			// tamanho que cabe no monitor principal (onde a janela nasce)
			var wa = SystemParameters.WorkArea;
			// Clamped to the work area. A 1366-wide work area gives a width of 1366 instead of
			// 1400.
			Width = Math.Min(DefaultWidth, wa.Width);
			Height = Math.Min(DefaultHeight, wa.Height);
			// decide o tamanho/posição ANTES de aparecer (oculta até acertar):
			// primeiro o conteúdo é montado, só então a janela é mostrada
			SourceInitialized += (s, e) =>
			{
				// Cloaks as soon as a handle exists. The 1.5 s fallback uncloaks even if
				// ApplyDefaultSize never runs, and the cloaked flag makes a second uncloak a
				// no-op.
				Cloak(true);
				var fallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
				fallback.Tick += (s2, e2) => { fallback.Stop(); Cloak(false); };
				fallback.Start();
			};
			Loaded += (s, e) =>
			{
				// A null value means no workspace supplied options. The window gets a unique name
				// and is marked new, which enables the positioning branches of PlaceWindow.
				if (WorkspaceOptions == null)
				{
					WorkspaceOptions = new WorkspaceOptions("SolsaVan-" + Guid.NewGuid().ToString("N"), this);
					isNewWindow = true;
				}
				// From here on windowId is fixed, because Restore ignores a saved id once
				// tabsLoaded is true.
				LoadTabs();
				UpdateMinimumSize();
				// ApplicationIdle lets layout and tab measurements finish before sizing;
				// ApplyDefaultSize then uncloaks.
				Dispatcher.BeginInvoke(new Action(ApplyDefaultSize), DispatcherPriority.ApplicationIdle);
			};
			dark = Theme.Apply(this);
			Activated += (s, e) =>
			{
				if (Theme.IsDark(TryFindResource("BackgroundMainWindow") as Brush) != dark)
					dark = Theme.Apply(this);
			};

			DockPanel main = new DockPanel();
			main.SetResourceReference(Control.ForegroundProperty, Theme.Text);
			main.SetResourceReference(Panel.BackgroundProperty, "BackgroundMainWindow");
			UIElement status = BuildStatusBar();
			DockPanel.SetDock(status, Dock.Bottom);
			main.Children.Add(status);
			main.Children.Add(tabs);
			Content = main;

			// Does nothing when no view is selected.
			liveTimer.Tick += (s, e) => (tabs.SelectedContent as InstrumentTabView)?.RefreshLive();
			liveTimer.Start();
			// agrupa N edições rápidas em UM save
			saveTimer.Tick += (s, e) => { saveTimer.Stop(); ReplicadorHost.SaveAndApply(); };
			// Called once right away so the status text shows before the first event arrives. The
			// handler is removed in Closed so the engine's event no longer holds this window.
			engine.RelayStatusChanged += OnRelayStatus;
			OnRelayStatus(engine.RelayStatus);
			Licensing.Changed += OnLicenseChanged;
			Closing += OnClosingWindow;
			Closed += (s, e) =>
			{
				liveTimer.Stop();
				// salva edição pendente (saveTimer parado) ANTES de marcar as abas como fechadas
				if (saveTimer.IsEnabled)
				{
					saveTimer.Stop();
					ReplicadorHost.SaveAndApply();
				}
				engine.RelayStatusChanged -= OnRelayStatus;
				Licensing.Changed -= OnLicenseChanged;
				// Uses the same lock order as LoadTabs, OpenWindowIds then engine.Sync. Removing
				// the id and stamping ClosedAt together means another window sees these tabs as
				// orphaned, and its adoption prefers the newest ClosedAt.
				lock (OpenWindowIds)
				{
					OpenWindowIds.Remove(windowId);
					lock (engine.Sync)
					{
						long now = Time.NowMs();
						foreach (InstrumentTab t in settings.Tabs.Where(t => t.WindowId == windowId))
							t.ClosedAt = now;
					}
				}
				// Persists the ClosedAt stamps, then detaches every view.
				ReplicadorHost.SaveAndApply();
				foreach (InstrumentTabView v in tabs.Items.OfType<TabItem>()
					.Select(i => i.Content).OfType<InstrumentTabView>())
					v.Detach();
			};
		}

		// janela nova ao lado da origem (posição e tamanho dela)
		private ReplicadorWindow(string windowId, Rect near) : this()
		{
			// this() has already run, so these values override the defaults. Because
			// restoredWindowId is set, LoadTabs adopts no orphans and takes only the copy tagged
			// with this id.
			this.windowId = windowId;
			restoredWindowId = true;
			placeNear = near;
		}

		private void OnClosingWindow(object sender, CancelEventArgs e)
		{
			// No prompt on application exit, or when no other window id is open. In that case the
			// close proceeds and followers keep their Enabled state.
			if (Globals.IsApplicationExiting) return;
			lock (OpenWindowIds)
				if (!OpenWindowIds.Any(id => id != windowId))
					return; // última janela (ex.: só Configurações aberta por cima)
			var views = tabs.Items.OfType<TabItem>()
				.Select(i => i.Content).OfType<InstrumentTabView>().ToList();
			// Gathers enabled followers and remote targets across all tabs. Declining cancels the
			// close; accepting disables all of them.
			var followers = views.SelectMany(v => v.Tab.Followers)
				.Where(r => r.Enabled).ToList();
			var remotes = views.SelectMany(v => v.Tab.RemoteTargets)
				.Where(t => t.Enabled).ToList();
			if (followers.Count == 0 && remotes.Count == 0) return;
			if (MessageBox.Show("Esta janela tem contas ou seguidores remotos ligados. " +
					"Fechar a janela e parar a replicação dela?", "SolsaVan",
					MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
			{
				e.Cancel = true;
				return;
			}
			foreach (FollowerRow r in followers) r.Enabled = false;
			foreach (RemoteTarget t in remotes) t.Enabled = false;
		}

		public WorkspaceOptions WorkspaceOptions { get; set; }

		// salvo no workspace: quais contas estavam ligadas (e em qual aba)
		public void Save(XDocument document, XElement element)
		{
			// Writes one Conta per follower that has an account name, recording the tab id, the
			// name and the enabled flag, for tabs owned by windowId only. A null windowId is
			// written as an empty attribute.
			var accounts = new XElement(AccountsElement, new XAttribute(WindowIdAttribute, windowId ?? ""));
			lock (engine.Sync)
				foreach (InstrumentTab tab in settings.Tabs.Where(t => t.WindowId == windowId))
					foreach (FollowerRow row in tab.Followers.Where(r => !string.IsNullOrEmpty(r.Account)))
						accounts.Add(new XElement("Conta",
							new XAttribute("Aba", tab.Id),
							new XAttribute("Nome", row.Account),
							new XAttribute("On", row.Enabled)));
			// The previous element is removed first so repeated saves do not pile up copies.
			element.Element(AccountsElement)?.Remove();
			element.Add(accounts);
		}

		public void Restore(XDocument document, XElement element)
		{
			// Blocks the new-window positioning in PlaceWindow even when no accounts element
			// exists.
			restoredFromWorkspace = true;
			XElement node = element.Element(AccountsElement);
			if (node == null) return;
			string savedId = (string)node.Attribute(WindowIdAttribute);
			// The saved id is adopted only before tabs load; afterwards this window keeps its own
			// id.
			if (!string.IsNullOrEmpty(savedId) && !tabsLoaded)
			{
				windowId = savedId; // reabre EXATAMENTE esta janela (ligações inclusas)
				restoredWindowId = true;
			}
			int on = 0;
			foreach (XElement conta in node.Elements("Conta"))
			{
				// A tab matches on id, and also needs no saved id, ownership by the saved window,
				// or no owner at all.
				InstrumentTab tab = settings.Tabs.FirstOrDefault(t =>
					t.Id == (string)conta.Attribute("Aba") &&
					(string.IsNullOrEmpty(savedId) || t.WindowId == savedId || string.IsNullOrEmpty(t.WindowId)));
				FollowerRow row = tab?.Followers.FirstOrDefault(r => r.Account == (string)conta.Attribute("Nome"));
				if (row == null) continue;
				// A missing "On" becomes false; a malformed value throws FormatException. Rows
				// that are not listed keep their current Enabled.
				bool enabled = (bool?)conta.Attribute("On") ?? false;
				row.Enabled = enabled;
				if (enabled) on++;
			}
			Log.Info("Workspace: " + on + " conta(s) ligada(s) como no workspace salvo");
		}

		// janela nunca menor que as abas exigem
		private void UpdateMinimumSize()
		{
			// Needs a loaded window and a selected view with real measurements; before the first
			// layout both sizes are zero.
			InstrumentTabView current = tabs.SelectedContent as InstrumentTabView;
			if (!IsLoaded || current == null) return;
			UpdateLayout();
			if (current.GridWidth <= 0 || current.LeftHeight <= 0) return;
			List<InstrumentTabView> views = tabs.Items.OfType<TabItem>()
				.Select(i => i.Content).OfType<InstrumentTabView>().ToList();
			// The space the window uses outside the grid. Example: ActualWidth 1400 with GridWidth
			// 1200 gives extraW 200; if the largest RequiredGridWidth is 1150, MinWidth becomes
			// 1350.
			double extraW = ActualWidth - current.GridWidth;
			double extraH = ActualHeight - current.LeftHeight;
			var wa = SystemParameters.WorkArea;
			// The largest requirement across all tabs counts, so switching tabs never has to grow
			// the window. The result is capped at the work area.
			MinWidth = Math.Min(wa.Width, Math.Ceiling(extraW + views.Max(v => v.RequiredGridWidth)));
			MinHeight = Math.Min(wa.Height, Math.Ceiling(extraH + views.Max(v => v.RequiredLeftHeight)));
		}

		// abre cabendo na tela: centralizada, ou ao lado da janela de origem
		private void ApplyDefaultSize()
		{
			// finally uncloaks even if placement throws.
			try { PlaceWindow(); }
			finally { Cloak(false); }
		}

		private void PlaceWindow()
		{
			UpdateMinimumSize();
			var wa = SystemParameters.WorkArea; // principal (onde a janela nasce)
			// The size before any change, kept for the log.
			string size = ActualWidth.ToString("0") + "x" + ActualHeight.ToString("0");
			// There are three cases. A duplicated window opens 30 px from its source, clamped to
			// the virtual screen. Another new window is centred on the work area. A window
			// restored from the workspace keeps its saved bounds and is only logged.
			if (isNewWindow && !restoredFromWorkspace && placeNear.HasValue)
			{
				// janela nova de aba: ao lado da de origem, em cascata
				var near = placeNear.Value;
				var vs = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
					SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
				double tw = Math.Max(near.Width, MinWidth), th = Math.Max(near.Height, MinHeight);
				SizeToContent = SizeToContent.Manual;
				Width = tw; Height = th;
				// Example: near.Left 1500, tw 1400 and a virtual screen from 0 to 2560 give
				// min(1530, 1160) = 1160, so the window stays fully on screen.
				Left = Math.Max(vs.Left, Math.Min(near.Left + 30, vs.Right - tw));
				Top = Math.Max(vs.Top, Math.Min(near.Top + 30, vs.Bottom - th));
			}
			else if (isNewWindow && !restoredFromWorkspace)
			{
				// The width is MinWidth once known, otherwise DefaultWidth. The height is at least
				// DefaultHeight and at least MinHeight.
				double tw = Math.Min(wa.Width, MinWidth > 0 ? MinWidth : DefaultWidth);
				double th = Math.Min(wa.Height, Math.Max(DefaultHeight, MinHeight));
				SizeToContent = SizeToContent.Manual;
				Width = tw; Height = th;
				Left = wa.Left + (wa.Width - tw) / 2;
				Top = wa.Top + (wa.Height - th) / 2;
			}
			Log.Info("Janela: " + (isNewWindow ? "nova" : "do workspace") + ", " + size + " -> " +
				Width.ToString("0") + "x" + Height.ToString("0") + " (mínimo " + MinWidth.ToString("0") + "x" + MinHeight.ToString("0") +
				", tela " + wa.Width.ToString("0") + "x" + wa.Height.ToString("0") + ")");
		}

		private const double DefaultWidth = 1400;
		private const double DefaultHeight = 680;   // cabe no monitor de 1080px com folga (barra de tarefas)
		/// <summary>
		/// Set by Restore and by Loaded respectively; PlaceWindow reads both.
		/// </summary>
		private bool restoredFromWorkspace;
		private bool isNewWindow;

		// esconde a janela do DWM durante o preparo
		[DllImport("dwmapi.dll")]
		private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
		/// <summary>
		/// Attribute id passed to DwmSetWindowAttribute; a value of 1 hides the window and 0 shows
		/// it.
		/// </summary>
		private const int DwmCloak = 13;
		private bool cloaked;

		private void Cloak(bool hide)
		{
			// cloaked changes only when the call returns 0, so a failed attempt can be retried. It
			// is a no-op before the handle exists, and exceptions are swallowed.
			if (cloaked == hide) return;
			try
			{
				IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
				int value = hide ? 1 : 0;
				if (h != IntPtr.Zero && DwmSetWindowAttribute(h, DwmCloak, ref value, sizeof(int)) == 0)
					cloaked = hide;
			}
			catch { }
		}

		private void QueueMinimumSize()
		{
			// Loaded priority runs the update after pending layout, so the views report current
			// sizes.
			Dispatcher.BeginInvoke(new Action(UpdateMinimumSize), DispatcherPriority.Loaded);
		}

		// no workspace gravamos só o id da janela; o nome do workspace é do NinjaTrader
		private string windowId;
		private bool restoredWindowId; // workspace restaurado: não abrir abas órfãs
		private bool tabsLoaded;       // evita carregar duas vezes

		// --- barra de status ---

		private UIElement BuildStatusBar()
		{
			// LastChildFill is false so conn, added last, stays left while the button docks right.
			DockPanel bar = new DockPanel { Height = 34, LastChildFill = false };
			Ui.Skin(bar, Panel.BackgroundProperty, Theme.Surface);
			Border barRoot = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
			Ui.Skin(barRoot, Border.BorderBrushProperty, Theme.Border);

			Ui.Skin(relayText, TextBlock.ForegroundProperty, Theme.Text);

			// Opens the settings dialog modally, owned by this window.
			Button settingsButton = Ui.Button("⚙  Configurações", (s, e) =>
			{
				SettingsDialog dialog = new SettingsDialog { Owner = this };
				dialog.ShowDialog();
			});
			settingsButton.Height = 26;
			settingsButton.Margin = new Thickness(0, 0, 8, 0);
			DockPanel.SetDock(settingsButton, Dock.Right);
			bar.Children.Add(settingsButton);

			StackPanel conn = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0) };
			conn.Children.Add(relayLed);
			conn.Children.Add(relayText);

			Border sep = new Border { Width = 1, Height = 16, Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
			Ui.Skin(sep, Border.BackgroundProperty, Theme.Border);
			conn.Children.Add(sep);
			conn.Children.Add(Ui.Muted("Meu ID"));
			TextBlock idText = new TextBlock
			{
				Text = engine.Identity.RemoteId,
				Margin = new Thickness(8, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Center,
				FontFamily = new FontFamily("Consolas"),
				FontWeight = FontWeights.SemiBold,
				Cursor = System.Windows.Input.Cursors.Hand,
				ToolTip = "Clique para copiar"
			};
			Ui.Skin(idText, TextBlock.ForegroundProperty, Theme.Text);
			// Clipboard failures are ignored. The tooltip confirms the copy and resets on mouse
			// leave.
			idText.MouseLeftButtonUp += (s, e) =>
			{
				try
				{
					Clipboard.SetText(engine.Identity.RemoteId);
					idText.ToolTip = "Copiado ✓";
				}
				catch { }
			};
			idText.MouseLeave += (s, e) => idText.ToolTip = "Clique para copiar";
			conn.Children.Add(idText);

			// separador + status da licença (direita do ID)
			licenseSep.Width = 1;
			licenseSep.Height = 16;
			licenseSep.Margin = new Thickness(16, 0, 16, 0);
			licenseSep.VerticalAlignment = VerticalAlignment.Center;
			Ui.Skin(licenseSep, Border.BackgroundProperty, Theme.Border);
			conn.Children.Add(licenseSep);
			licenseText.VerticalAlignment = VerticalAlignment.Center;
			conn.Children.Add(licenseText);
			// Runs after licenseText and licenseSep are in the panel so their first state is set.
			UpdateLicense();

			bar.Children.Add(conn);
			return barRoot;
		}

		private void UpdateLicense()
		{
			LicenseStatus s = Licensing.Status;
			// An empty message hides both the separator and the text. Any state other than Allowed
			// shows semibold in the negative colour.
			Visibility vis = s.Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			licenseSep.Visibility = vis;
			licenseText.Visibility = vis;
			licenseText.Text = s.Message;
			licenseText.FontWeight = s.State == LicenseState.Allowed ? FontWeights.Normal : FontWeights.SemiBold;
			Ui.Skin(licenseText, TextBlock.ForegroundProperty,
				s.State == LicenseState.Allowed ? Theme.TextMuted : Theme.Negative);
		}

		// ---- Abas ----

		private void OnLicenseChanged()
		{
			// Marshals to the window's dispatcher, so the handler works whichever thread raises
			// the event.
			Dispatcher.BeginInvoke(new Action(UpdateLicense));
		}

		private TabItem MakeTabItem(InstrumentTab tab)
		{
			StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent };
			TextBlock title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 170, TextTrimming = TextTrimming.CharacterEllipsis };
			// Bound to the tab's Header, so renames appear live. Long names are trimmed at 170 px.
			title.SetBinding(TextBlock.TextProperty, new Binding("Header") { Source = tab });
			header.Children.Add(title);
			// badge Espelho (azul) / Remoto (roxo): dá para saber o modo pela aba
			Border badge = Ui.Xaml<Border>(
				"<Border CornerRadius='3' Padding='5,1' Margin='8,0,0,0' VerticalAlignment='Center'>" +
				"<Border.Style>" +
				"<Style TargetType='Border'>" +
				"<Setter Property='Background' Value='#2F80ED'/>" +
				"<Style.Triggers>" +
				"<DataTrigger Binding='{Binding ModeLabel}' Value='Remoto'><Setter Property='Background' Value='#8E59D9'/></DataTrigger>" +
				"</Style.Triggers>" +
				"</Style>" +
				"</Border.Style>" +
				"<TextBlock Text='{Binding ModeLabel}' FontSize='10' FontWeight='SemiBold' Foreground='White'/>" +
				"</Border>");
			// The badge binds to the tab and turns purple only when ModeLabel equals "Remoto".
			badge.DataContext = tab;
			header.Children.Add(badge);

			// scrollbars da aba precisam caber na janela: mínimo sobe com as medidas reais
			InstrumentTabView view = new InstrumentTabView(tab, engine, MarkDirty);
			view.MinimumSizeChanged += QueueMinimumSize;
			TabItem item = new TabItem { Header = header, Content = view, Style = Ui.TabItemStyle };

			Button close = new Button
			{
				Content = "✕",
				Width = 20,
				Height = 20,
				Padding = new Thickness(0),
				FontSize = 10,
				Margin = new Thickness(8, 0, 0, 0),
				Style = Ui.TabCloseButtonStyle,
				ToolTip = "Fechar aba"
			};
			// The button, the menu item and middle-click all go through CloseTab, so each gets the
			// same confirmation.
			close.Click += (s, e) => CloseTab(item);
			header.Children.Add(close);

			ContextMenu menu = new ContextMenu();
			MenuItem dupTab = new MenuItem { Header = "Duplicar em nova aba" };
			dupTab.Click += (s, e) => DuplicateInNewTab(item);
			menu.Items.Add(dupTab);
			MenuItem dupWin = new MenuItem { Header = "Duplicar em nova janela" };
			dupWin.Click += (s, e) => DuplicateInNewWindow(item);
			menu.Items.Add(dupWin);
			menu.Items.Add(new Separator());
			MenuItem del = new MenuItem { Header = "Fechar aba" };
			del.Click += (s, e) => CloseTab(item);
			menu.Items.Add(del);
			item.ContextMenu = menu;
			item.MouseUp += (s, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Middle) CloseTab(item); };
			return item;
		}

		/// <summary>
		/// Ids of the windows open in this process, shared by all instances. LoadTabs uses it to
		/// tell owned tabs from orphaned ones.
		/// </summary>
		private static readonly HashSet<string> OpenWindowIds = new HashSet<string>();

		private void LoadTabs()
		{
			if (tabsLoaded) return;
			tabsLoaded = true;
			// A fresh id is made when neither Restore nor the duplicate constructor set one.
			if (string.IsNullOrEmpty(windowId)) windowId = Guid.NewGuid().ToString("N");
			List<InstrumentTab> ownTabs;
			lock (OpenWindowIds)
			{
				lock (engine.Sync)
				{
					// só pega janela órfã se esta janela NÃO foi restaurada do workspace
					// (id incompatível: abriria conta duplicada em alvos diferentes)
					string adopt = restoredWindowId ? null
						: settings.Tabs.Where(t => !string.IsNullOrEmpty(t.WindowId) && !OpenWindowIds.Contains(t.WindowId))
							.OrderByDescending(t => t.ClosedAt).Select(t => t.WindowId).FirstOrDefault();
					ownTabs = settings.Tabs.Where(t => t.WindowId == windowId ||
						string.IsNullOrEmpty(t.WindowId) || t.WindowId == adopt).ToList();
					// The claimed tabs now belong to this window and are no longer marked closed.
					foreach (InstrumentTab t in ownTabs)
					{
						t.WindowId = windowId;
						t.ClosedAt = 0;
					}
				}
				OpenWindowIds.Add(windowId);
			}
			foreach (InstrumentTab tab in ownTabs)
				tabs.Items.Add(MakeTabItem(tab));
			// The plus tab goes last. SelectionChanged is hooked only afterwards, so the initial
			// selection cannot trigger AddTab.
			tabs.Items.Add(plusTab);
			if (ownTabs.Count == 0) AddTab();
			else tabs.SelectedIndex = 0;
			tabs.SelectionChanged += OnTabSelected;
			// Saves the ownership changes made above.
			MarkDirty();
		}

		private void AddTab()
		{
			// Count - 1 is plusTab's index, so the new tab lands just before it.
			InsertTab(new InstrumentTab(), tabs.Items.Count - 1);
		}

		// insere uma aba na posição indicada (ou ao fim), já selecionada
		private void InsertTab(InstrumentTab tab, int index)
		{
			tab.WindowId = windowId;
			// entra LOGO APÓS a aba anterior também nos settings
			lock (engine.Sync)
			{
				// Keeps settings order matching visual order by inserting after the left
				// neighbour's settings entry. Example: index 2, left tab at settings index 5,
				// inserts at 6. With no neighbour, or one missing from settings, it appends.
				var ownerView = index > 0 ? (tabs.Items[index - 1] as TabItem)?.Content as InstrumentTabView : null;
				int ownerIndex = ownerView == null ? -1 : settings.Tabs.IndexOf(ownerView.Tab);
				if (ownerIndex >= 0)
					settings.Tabs.Insert(ownerIndex + 1, tab);
				else
					settings.Tabs.Add(tab);
			}
			TabItem item = MakeTabItem(tab);
			tabs.Items.Insert(index, item);
			tabs.SelectedItem = item;
			MarkDirty();
			QueueMinimumSize();
		}

		/// <summary>
		/// Suppresses OnTabSelected while CloseTab moves the selection and removes items. Otherwise
		/// plusTab could become selected and spawn a new tab.
		/// </summary>
		private bool closing; // fechamento programático das abas

		// cópia de uma aba (layout inclusive), vinculada a esta janela
		private InstrumentTab Copy(TabItem item)
		{
			// Duplicate runs under engine.Sync and tags the copy with this window's id.
			InstrumentTab old = ((InstrumentTabView)item.Content).Tab;
			lock (engine.Sync)
				return old.Duplicate(windowId);
		}

		private void DuplicateInNewTab(TabItem item)
		{
			InstrumentTab copy = Copy(item);
			InsertTab(copy, tabs.Items.IndexOf(item) + 1);
			Log.Info("Aba " + copy.Header + " (" + copy.ModeLabel + ") duplicada em nova aba");
		}

		private void DuplicateInNewWindow(TabItem item)
		{
			string newId = Guid.NewGuid().ToString("N");
			InstrumentTab copy = Copy(item);
			// The copy is registered under the new id before the window exists, so that window's
			// LoadTabs finds it by id.
			copy.WindowId = newId;
			lock (engine.Sync)
				settings.Tabs.Add(copy);
			MarkDirty();
			Log.Info("Aba " + copy.Header + " (" + copy.ModeLabel + ") duplicada em nova janela");
			// abre perto da janela de origem (mesma posição e tamanho)
			Rect near = WindowState == WindowState.Normal
				? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
			Globals.RandomDispatcher.BeginInvoke(new Action(() =>
				new ReplicadorWindow(newId, near).Show()));
		}

		private void CloseTab(TabItem item)
		{
			InstrumentTabView view = (InstrumentTabView)item.Content;
			// Prompts only when a follower is enabled; declining leaves the tab untouched.
			if (view.Tab.Followers.Any(r => r.Enabled)
				&& MessageBox.Show("Esta aba tem contas ligadas. Fechar e parar a replicação de "
					+ view.Tab.Header + "?", "SolsaVan", MessageBoxButton.YesNo, MessageBoxImage.Warning)
				!= MessageBoxResult.Yes)
				return;
			List<TabItem> selectable = tabs.Items.OfType<TabItem>().Where(t => t != plusTab && t != item).ToList();
			closing = true;
			try
			{
				if (tabs.SelectedItem == item && selectable.Count > 0)
					tabs.SelectedItem = selectable[Math.Max(0, Math.Min(tabs.Items.IndexOf(item) - 1, selectable.Count - 1))];
				// The view is detached before its tab leaves settings.
				view.Detach();
				lock (engine.Sync)
					settings.Tabs.Remove(view.Tab);
				tabs.Items.Remove(item);
			}
			finally { closing = false; }
			// The window always keeps at least one real tab.
			if (selectable.Count == 0) AddTab();
			MarkDirty();
			QueueMinimumSize();
		}

		private void OnTabSelected(object sender, SelectionChangedEventArgs e)
		{
			// Ignores SelectionChanged events that bubble from selectors inside the tab content.
			if (e.Source != tabs || closing) return;
			if (tabs.SelectedItem == plusTab)
			{
				// Deferred so the new tab is inserted after the current selection change
				// completes.
				Dispatcher.BeginInvoke(new Action(AddTab));
				return;
			}
			(tabs.SelectedContent as InstrumentTabView)?.RefreshLive();
			QueueMinimumSize();
		}

		// arma o save (agrupado). Thread-safe.
		private void MarkDirty()
		{
			// Calls from other threads are reposted, because the DispatcherTimer belongs to this
			// window's dispatcher. Stop then Start restarts the 800 ms interval.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.InvokeAsync(MarkDirty);
				return;
			}
			saveTimer.Stop();
			saveTimer.Start();
		}

		private void OnRelayStatus(string status)
		{
			// "Conectado" paints the LED positive, any text starting with "Desconectado" negative,
			// and anything else neutral.
			Dispatcher.InvokeAsync(() =>
			{
				relayText.Text = "Relay: " + status;
				relayLed.SetResourceReference(Shape.FillProperty,
					status == "Conectado" ? Theme.Positive : status.StartsWith("Desconectado") ? Theme.Negative : Theme.Neutral);
			});
		}
	}
}
