/*
 * Builds the view for one instrument tab. A fixed 240-pixel left column holds the instrument, the
 * order source, the leader or remote-ID panel, the copy method and the actions. The right side
 * holds the follower account grid above a resizable list of remote followers. Controls bind
 * straight to the InstrumentTab and to its FollowerRow and RemoteTarget objects, and every change
 * they report comes through OnTabChanged or OnItemChanged, which refresh the dependent parts and
 * call markDirty for persisted properties. RefreshLive rebuilds the account lists and live
 * position data from the platform's connected accounts, and it runs at construction and on mode or
 * leader changes. Changes to the tab's own lists are made under engine.Sync, and Detach must undo
 * the event subscriptions before the view is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	/// <summary>View de uma aba de instrumento. Bindings two-way direto na InstrumentTab e nas FollowerRows.</summary>
	internal sealed class InstrumentTabView : Grid
	{
		private readonly InstrumentTab tab;
		private readonly ReplicationEngine engine;
		/// <summary>
		/// Invoked after any change whose property name is in SavedProperties, and after a remote
		/// target is added or removed.
		/// </summary>
		private readonly Action markDirty;
		/// <summary>
		/// A copy of tab.RemoteTargets taken at construction and bound to the targets grid; every
		/// add or remove must be applied to both lists, as AddTarget and the Remove handler do.
		/// </summary>
		private readonly ObservableCollection<RemoteTarget> targets;
		/// <summary>
		/// The follower rows shown in the accounts grid, kept in account-name order by RefreshLive;
		/// the rows themselves live in tab.Followers and are only referenced here.
		/// </summary>
		private readonly ObservableCollection<FollowerRow> visibleRows = new ObservableCollection<FollowerRow>();
		/// <summary>
		/// Items of the leader combo; RefreshLive replaces them only when the name list actually
		/// differs.
		/// </summary>
		private readonly ObservableCollection<string> leaderChoices = new ObservableCollection<string>();
		/// <summary>
		/// Instrument lookups by full name, so the per-refresh UpdateLive does not call
		/// Instrument.GetInstrument for every row every time.
		/// </summary>
		private readonly Dictionary<string, Instrument> instrumentCache = new Dictionary<string, Instrument>();
		/// <summary>
		/// Rows that already have OnItemChanged attached, so RowFor subscribes each row once even
		/// though it runs on every refresh.
		/// </summary>
		private readonly HashSet<FollowerRow> rowsHooked = new HashSet<FollowerRow>();
		private readonly InstrumentSelector instrumentSelector = new InstrumentSelector();
		private readonly ComboBox leaderCombo = Ui.ComboBox();
		private readonly StackPanel localPanel = new StackPanel();
		private readonly StackPanel remotePanel = new StackPanel();
		private readonly ScrollViewer leftScroll = new ScrollViewer();
		private readonly StackPanel leftContent = new StackPanel();
		private readonly DataGrid accountsGrid = Ui.Grid();
		private readonly DataGrid targetsGrid = Ui.Grid();
		private readonly Border targetsSection = new Border();
		/// <summary>
		/// Row holding the remote followers section; its height switches between Auto and a fixed
		/// pixel value through ApplyTargetsHeight and FreezeTargetsHeight.
		/// </summary>
		private readonly RowDefinition targetsRow = new RowDefinition { Height = GridLength.Auto };
		private readonly GridSplitter targetsSplitter = new GridSplitter();
		private readonly TextBlock emptyText = new TextBlock();
		private readonly TextBlock enabledCount = Ui.Muted("");
		private readonly TextBlock targetsCount = Ui.Muted("");
		private readonly StackPanel targetsLinks = new StackPanel();
		private readonly TextBlock pnlTotal = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		/// <summary>
		/// Sign of the last total shown. It starts at 2, which Math.Sign never returns, so the
		/// first UpdatePnlTotal always applies a foreground brush.
		/// </summary>
		private int pnlTotalSign = 2;
		private readonly TextBlock noTargetsText = Ui.Caption(
			"Nenhum seguidor remoto. Peça o ID remoto ao seguidor (aba Remota dele) e cadastre aqui.");
		private readonly TextBox newIdBox = Ui.TextBox("", true);
		/// <summary>
		/// Assigned in BuildAccountsGrid and read by ApplyMethod, so ApplyMethod must not run
		/// before the grid is built.
		/// </summary>
		private DataGridColumn ratioColumn;
		/// <summary>
		/// Floor for the remote followers row when its height is manual, and the lower bound of the
		/// row's MaxHeight.
		/// </summary>
		private const double TargetsMinHeight = 130;

		/// <summary>
		/// Order matters here. Both columns are built before ApplyMode and ApplyMethod run, because
		/// those touch the panels, the targets row and ratioColumn, which exist only afterwards.
		/// RefreshLive comes last to fill the grids. Handlers go on the tab and on every existing
		/// remote target; follower rows get theirs lazily through RowFor.
		/// </summary>
		public InstrumentTabView(InstrumentTab tab, ReplicationEngine engine, Action markDirty)
		{
			this.tab = tab;
			this.engine = engine;
			this.markDirty = markDirty;
			targets = new ObservableCollection<RemoteTarget>(tab.RemoteTargets);

			Ui.Skin(this, BackgroundProperty, "BackgroundMainWindow");
			Cursor = Cursors.Arrow;

			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			UIElement left = BuildLeft();
			Children.Add(left);
			UIElement right = BuildRight();
			SetColumn(right, 1);
			Children.Add(right);

			tab.PropertyChanged += OnTabChanged;
			foreach (RemoteTarget target in tab.RemoteTargets)
				target.PropertyChanged += OnItemChanged;
			// Any add or remove in the local copy re-evaluates whether the empty caption or the
			// grid is shown.
			targets.CollectionChanged += (s, e) => UpdateTargetsHint();
			UpdateTargetsHint();
			ApplyMode();
			ApplyMethod();
			RefreshLive();
		}

		public InstrumentTab Tab { get { return tab; } }

		/// <summary>Solta as assinaturas de evento desta aba. Tem que ser chamado antes de descartar
		/// a view: as FollowerRows e RemoteTargets continuam vivas na InstrumentTab (e na engine) e
		/// sem isto cada criar/destruir aba acumulava handlers nelas.</summary>
		public void Detach()
		{
			tab.PropertyChanged -= OnTabChanged;
			// Every follower row of the tab is unsubscribed, not only those in rowsHooked;
			// removing a handler that was never added is a no-op for .NET events.
			foreach (FollowerRow row in tab.Followers)
				row.PropertyChanged -= OnItemChanged;
			foreach (RemoteTarget target in tab.RemoteTargets)
				target.PropertyChanged -= OnItemChanged;
			// Selector cleanup runs last, and any exception from it is swallowed, so the
			// unsubscriptions above always complete.
			try { instrumentSelector.Cleanup(); }
			catch { }
		}

		/// <summary>
		/// Fills leftContent from top to bottom and wraps it in leftScroll so it can scroll when
		/// the window is short. ApplyMode decides later whether localPanel or remotePanel is
		/// visible.
		/// </summary>
		private UIElement BuildLeft()
		{
			StackPanel content = leftContent;
			content.Margin = new Thickness(14, 4, 14, 14);
			leftScroll.Content = content;
			leftScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			// Any height change of the left content raises MinimumSizeChanged, so a host can read
			// RequiredLeftHeight again.
			content.SizeChanged += (s, e) => { if (e.HeightChanged && MinimumSizeChanged != null) MinimumSizeChanged(); };
			Border left = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = leftScroll };
			Ui.Skin(left, Border.BorderBrushProperty, Theme.Border);

			content.Children.Add(Ui.Label("Instrumento", 12));
			instrumentSelector.Height = Ui.ControlHeight;
			instrumentSelector.Instrument = string.IsNullOrEmpty(tab.Instrument) ? null : Instrument.GetInstrument(tab.Instrument);
			instrumentSelector.InstrumentChanged += (s, e) =>
			{
				Instrument picked = instrumentSelector.Instrument;
				// Clearing the selector stores an empty string in the tab rather than null.
				tab.Instrument = picked == null ? "" : picked.FullName;
			};
			// Writes the selector's full name back to the tab when it differs from the stored
			// name.
			SyncInstrumentName();
			content.Children.Add(instrumentSelector);

			content.Children.Add(Ui.Label("Origem das ordens", 12));
			UniformGrid modeButtons = new UniformGrid { Columns = 2, Height = Ui.ControlHeight };
			// GroupName includes the tab Id because WPF groups radio buttons by name across the
			// same window; without it, the Local/Remote pairs of several tabs would uncheck one
			// another.
			RadioButton local = new RadioButton { Content = "Local", GroupName = "mode" + tab.Id, IsChecked = tab.Mode == TabMode.Local, Style = Ui.SegmentStyle,
				ToolTip = "A conta líder está nesta máquina" };
			RadioButton remote = new RadioButton { Content = "Remoto", GroupName = "mode" + tab.Id, IsChecked = tab.Mode == TabMode.Remote, Style = Ui.SegmentStyle,
				ToolTip = "As ordens vêm de um líder em outra máquina, pelo relay" };
			// Only Checked is handled: checking one button unchecks the other, so each mode change
			// arrives through exactly one of these two handlers.
			local.Checked += (s, e) => tab.Mode = TabMode.Local;
			remote.Checked += (s, e) => tab.Mode = TabMode.Remote;
			modeButtons.Children.Add(local);
			modeButtons.Children.Add(remote);
			content.Children.Add(modeButtons);

			localPanel.Children.Add(Ui.Label("Conta líder", 12));
			leaderCombo.ItemsSource = leaderChoices;
			// SelectedItem is bound two-way to tab.LeaderAccount, so picking a name writes the tab
			// directly; this is why RefreshLive has to restore the selection when it replaces
			// leaderChoices.
			leaderCombo.SetBinding(Selector.SelectedItemProperty, Ui.TwoWay("LeaderAccount", tab));
			localPanel.Children.Add(leaderCombo);
			localPanel.Children.Add(Ui.Caption("As ordens desta conta neste instrumento são copiadas para as contas ligadas."));
			content.Children.Add(localPanel);

			remotePanel.Children.Add(Ui.Label("Meu ID remoto", 12));
			// The ID is read once, when the view is built.
			TextBox myId = Ui.TextBox(engine.Identity.RemoteId, true);
			myId.IsReadOnly = true;
			myId.FontSize = 14;
			myId.FontWeight = FontWeights.SemiBold;
			myId.HorizontalContentAlignment = HorizontalAlignment.Center;
			remotePanel.Children.Add(myId);
			Button copy = Ui.Button("Copiar ID", null);
			copy.Margin = new Thickness(0, 6, 0, 0);
			copy.Click += (s, e) => CopyId(copy);
			remotePanel.Children.Add(copy);
			remotePanel.Children.Add(Ui.Caption("Envie este ID ao líder. Ele cadastra o ID na aba dele e as ordens chegam aqui, nas contas que você ligar."));
			CheckBox receive = Ui.CheckBox("Receber ordens remotas nesta aba", tab.ReceiveRemote);
			receive.Margin = new Thickness(0, 12, 0, 0);
			receive.ToolTip = "Desmarcado: nenhuma ordem remota é aplicada nesta aba, mesmo com contas ligadas";
			// Toggling writes tab.ReceiveRemote, which OnTabChanged logs and marks dirty.
			receive.SetBinding(ToggleButton.IsCheckedProperty, new Binding("ReceiveRemote") { Source = tab, Mode = BindingMode.TwoWay });
			remotePanel.Children.Add(receive);
			remotePanel.Children.Add(Ui.Caption("Desmarque para bloquear as ordens que chegam do líder sem precisar desligar conta por conta."));
			content.Children.Add(remotePanel);

			content.Children.Add(Ui.Label("Método", 12));
			ComboBox method = Ui.ComboBox();
			method.Items.Add(new ComboBoxItem { Content = "Quantidade exata", Tag = CopyMethod.ExactQuantity });
			method.Items.Add(new ComboBoxItem { Content = "Ratio", Tag = CopyMethod.Ratio });
			// The initial index is set before SelectionChanged is subscribed, so building the view
			// does not write Method back to the tab; index 1 is Ratio, and any other method shows
			// exact quantity.
			method.SelectedIndex = tab.Method == CopyMethod.Ratio ? 1 : 0;
			// The enum value travels in each item's Tag; the change reaches ApplyMethod through
			// OnTabChanged.
			method.SelectionChanged += (s, e) => { tab.Method = (CopyMethod)((ComboBoxItem)method.SelectedItem).Tag; };
			content.Children.Add(method);
			content.Children.Add(Ui.Caption("Ratio: cada conta multiplica a quantidade do líder pelo valor da coluna Ratio (ex.: 2,00 = dobro, 0,50 = metade)."));

			content.Children.Add(Ui.Label("Ações", 20));
			// FlattenTab and SyncPositions act at once with no confirmation, unlike removing a
			// remote target.
			Button flatten = Ui.Button("Zerar tudo", (s, e) => engine.FlattenTab(tab));
			Ui.Skin(flatten, Control.ForegroundProperty, Theme.Negative);
			flatten.ToolTip = "Executa na hora (sem confirmação): cancela as ordens e zera a posição da líder (abas Locais), das contas ligadas e dos seguidores remotos";
			content.Children.Add(flatten);
			Button sync = Ui.Button("Sincronizar posições", (s, e) => engine.SyncPositions(tab));
			sync.Margin = new Thickness(0, 6, 0, 0);
			sync.ToolTip = "Executa na hora (sem confirmação): envia ordens a mercado para igualar as contas ligadas desta aba ao líder";
			content.Children.Add(sync);

			return left;
		}

		/// <summary>
		/// Copies the ID and shows a confirmation label for 1.5 seconds. The timer stops itself in
		/// its first tick, so it fires once. If the clipboard call throws, the exception is
		/// swallowed before the label changes, so the button keeps its text.
		/// </summary>
		private void CopyId(Button button)
		{
			try
			{
				Clipboard.SetText(engine.Identity.RemoteId);
				button.Content = "Copiado ✓";
				DispatcherTimer reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
				reset.Tick += (rs, re) => { reset.Stop(); button.Content = "Copiar ID"; };
				reset.Start();
			}
			catch { }
		}

		/// <summary>
		/// Lays out four rows: header, accounts grid (star, at least 120 px), splitter and remote
		/// followers. The targets row's MaxHeight follows the grid size. For example, a grid 600
		/// high with a 40 px header, the 120 px accounts minimum and a 14 px splitter gives 426; a
		/// 250 px grid would give 76, which is raised to 130.
		/// </summary>
		private UIElement BuildRight()
		{
			Grid grid = new Grid { Margin = new Thickness(12, 4, 12, 12) };
			RowDefinition headerRow = new RowDefinition { Height = GridLength.Auto };
			RowDefinition accountsRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 };
			RowDefinition splitterRow = new RowDefinition { Height = GridLength.Auto };
			grid.RowDefinitions.Add(headerRow);
			grid.RowDefinitions.Add(accountsRow);
			grid.RowDefinitions.Add(splitterRow);
			grid.RowDefinitions.Add(targetsRow);

			// a altura máxima da lista de seguidores é o que sobra: nenhum botão de Ligar/Desligar fica vazando
			// por baixo do StatusBar da janela, seja qual for o tamanho dela:
			grid.SizeChanged += (s, e) => targetsRow.MaxHeight =
				Math.Max(TargetsMinHeight, grid.ActualHeight - headerRow.ActualHeight - accountsRow.MinHeight - splitterRow.ActualHeight);

			DockPanel header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 10, 0, 8) };
			StackPanel totalPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			totalPanel.ToolTip = "Soma, em tempo real, do resultado em aberto das contas ligadas neste instrumento";
			totalPanel.Children.Add(Ui.Muted("PnL das seguidoras: "));
			pnlTotal.FontWeight = FontWeights.SemiBold;
			totalPanel.Children.Add(pnlTotal);
			DockPanel.SetDock(totalPanel, Dock.Right);
			header.Children.Add(totalPanel);
			header.Children.Add(Ui.SectionTitle("Contas seguidoras"));
			enabledCount.Margin = new Thickness(10, 0, 16, 0);
			header.Children.Add(enabledCount);
			// Iterates a ToList copy, so the collection can change during the loop without
			// breaking the enumeration.
			header.Children.Add(Ui.Link("Ligar todas", () => { foreach (FollowerRow row in visibleRows.ToList()) row.Enabled = true; }));
			TextBlock allOff = Ui.Link("Desligar todas", () => { foreach (FollowerRow row in visibleRows.ToList()) row.Enabled = false; });
			allOff.Margin = new Thickness(12, 0, 0, 0);
			header.Children.Add(allOff);
			grid.Children.Add(header);

			BuildAccountsGrid();
			Grid accountHost = new Grid();
			accountHost.Children.Add(accountsGrid);
			// The caption sits over the grid in the same cell; RefreshLive shows it only when
			// there are no rows.
			emptyText.Text = "Nenhuma conta conectada. Conecte-se a uma conexão no Control Center.";
			emptyText.HorizontalAlignment = HorizontalAlignment.Center;
			emptyText.VerticalAlignment = VerticalAlignment.Center;
			Ui.Skin(emptyText, TextBlock.ForegroundProperty, Theme.TextMuted);
			accountHost.Children.Add(emptyText);
			SetRow(accountHost, 1);
			grid.Children.Add(accountHost);

			// divisor arrastável entre a tabela de contas (preenche) e a área do relay (altura ajustável):
			targetsSplitter.Style = Ui.RowSplitterStyle;
			targetsSplitter.Height = 14;
			targetsSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
			targetsSplitter.ResizeDirection = GridResizeDirection.Rows;
			// PreviousAndNext resizes the accounts row above and the targets row below; the
			// star-sized accounts row absorbs the difference.
			targetsSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
			targetsSplitter.ToolTip = "Arraste para aumentar ou diminuir a lista de seguidores remotos (duplo clique volta ao tamanho automático)";
			// Freezing on mouse-down turns an Auto row into its current pixel height, so the drag
			// starts from what is on screen.
			targetsSplitter.PreviewMouseLeftButtonDown += (s, e) => FreezeTargetsHeight();
			targetsSplitter.DragCompleted += (s, e) =>
			{
				// A press with no vertical movement is not a resize: ApplyTargetsHeight restores
				// the saved mode, which undoes the freeze, instead of storing a height.
				if (e.VerticalChange == 0) { ApplyTargetsHeight(); return; }
				// The rounded height is stored in the tab, which makes the size manual;
				// TargetsHeight is listed in SavedProperties, so it is persisted.
				tab.TargetsHeight = Math.Round(targetsRow.ActualHeight);
			};
			// Zero means automatic, so a double click returns the row to Auto.
			targetsSplitter.MouseDoubleClick += (s, e) => { tab.TargetsHeight = 0; ApplyTargetsHeight(); };
			SetRow(targetsSplitter, 2);
			grid.Children.Add(targetsSplitter);

			targetsSection.Child = BuildTargets();
			SetRow(targetsSection, 3);
			grid.Children.Add(targetsSection);
			return grid;
		}

		/// <summary>Fixa a altura atual da lista (saindo do "automático") para o arraste partir dela,
		/// com mínimo de TargetsMinHeight (ou a altura atual, se for menor).</summary>
		private void FreezeTargetsHeight()
		{
			double current = targetsRow.ActualHeight;
			targetsRow.Height = new GridLength(current);
			// For example, a 90 px row keeps a minimum of 90 rather than 130, so the press does
			// not make it jump; a 300 px row gets 130.
			targetsRow.MinHeight = Math.Min(TargetsMinHeight, current);
			// Lifts the automatic 175 px cap on the inner grid so it can follow the row as it
			// grows.
			targetsGrid.MaxHeight = double.PositiveInfinity;
		}

		/// <summary>Aplica a altura gravada: manual (com arrasto permitido) quando definida, automática caso contrário.</summary>
		private void ApplyTargetsHeight()
		{
			// The splitter shows only for Local tabs, matching targetsSection in ApplyMode; in
			// Remote mode the row always falls back to Auto.
			bool visible = tab.Mode == TabMode.Local;
			targetsSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
			if (visible && tab.TargetsHeight > 0)
			{
				targetsRow.Height = new GridLength(tab.TargetsHeight);
				targetsRow.MinHeight = TargetsMinHeight;
				targetsGrid.MaxHeight = double.PositiveInfinity;
			}
			else
			{
				targetsRow.Height = GridLength.Auto;
				targetsRow.MinHeight = 0;
				// Automático: a tabela de seguidores remotos cresce até 175px:
				targetsGrid.MaxHeight = 175;
			}
		}

		/// <summary>
		/// Builds the follower columns bound to FollowerRow properties, then FitColumns replaces
		/// their widths from ColumnSizes by header text. Template buttons carry a Tag ('flatten' or
		/// 'risk'), and a single Click handler on the grid serves all of them.
		/// </summary>
		private void BuildAccountsGrid()
		{
			DataGrid grid = accountsGrid;
			grid.ItemsSource = visibleRows;
			// Sem barra de rolagem horizontal: as colunas se ajustam à largura disponível.
			grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			grid.Columns.Add(Ui.LedColumn("On", "Enabled", "Ligar/desligar a replicação nesta conta",
				"Divergent", "Fora de sincronia: a posição desta conta é diferente da líder. Zere a conta (✕) ou use Sincronizar posições.", Theme.Caution));
			// Long account names are trimmed with an ellipsis, and the tooltip shows the full
			// name.
			DataGridTextColumn accountColumn = Ui.TextColumn("Conta", "Account", 140, null, true);
			Style accountStyle = new Style(typeof(TextBlock));
			accountStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
			accountStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("Account")));
			accountColumn.ElementStyle = accountStyle;
			grid.Columns.Add(accountColumn);
			// Kept in ratioColumn so ApplyMethod can hide it outside the Ratio method.
			ratioColumn = Ui.NumberColumn("Ratio", "Ratio", "Multiplicador da quantidade do líder (ex.: 2,00 = dobro, 0,50 = metade). Clique, digite e Enter.", 90);
			grid.Columns.Add(ratioColumn);
			grid.Columns.Add(Ui.CheckColumn("Só mercado", "MarketOnly", "Não copia ordens pendentes: entra a mercado quando a ordem do líder executa", 92));
			grid.Columns.Add(Ui.CheckColumn("Lim. → Mercado", "ConvertToMarket", "Se a ordem do líder executar e a cópia (ex.: limitada) não executar em alguns segundos, a cópia é cancelada e enviada a mercado. Tempo em ⚙ Configurações.", 100));
			grid.Columns.Add(Ui.TemplateColumn("Cruzar", @"<DataTemplate>
				<StackPanel Orientation='Horizontal' VerticalAlignment='Center' ToolTip='Operar o contrato mini/micro equivalente'>
					<CheckBox IsChecked='{Binding Cross, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' VerticalAlignment='Center'/>
					<TextBlock Text='{Binding CrossTarget}' Margin='6,0,0,0' VerticalAlignment='Center'>
						<TextBlock.Style>
							<Style TargetType='TextBlock'>
								<Setter Property='Opacity' Value='0.35'/>
								<Style.Triggers>
									<DataTrigger Binding='{Binding Cross}' Value='True'><Setter Property='Opacity' Value='1'/><Setter Property='FontWeight' Value='SemiBold'/></DataTrigger>
								</Style.Triggers>
							</Style>
						</TextBlock.Style>
					</TextBlock>
				</StackPanel>
			</DataTemplate>", 86, "Cross"));
			grid.Columns.Add(Ui.CheckColumn("Inverter", "Reverse", "Opera no lado contrário do líder", 72));
			grid.Columns.Add(Ui.TemplateColumn("Risco", @"<DataTemplate>
				<Button Tag='risk' Height='24' Padding='6,0' HorizontalAlignment='Stretch' HorizontalContentAlignment='Center'
						ToolTip='Limite de risco desta conta (opcional): perda máxima no dia'>
					<TextBlock Text='{Binding RiskSummary}' TextTrimming='CharacterEllipsis' IsHitTestVisible='False'>
						<TextBlock.Style>
							<Style TargetType='TextBlock'>
								<Setter Property='Opacity' Value='0.5'/>
								<Style.Triggers>
									<DataTrigger Binding='{Binding RiskEnabled}' Value='True'>
										<Setter Property='Opacity' Value='1'/>
										<Setter Property='FontWeight' Value='SemiBold'/>
										<Setter Property='Foreground' Value='{DynamicResource RkWarning}'/>
									</DataTrigger>
								</Style.Triggers>
							</Style>
						</TextBlock.Style>
					</TextBlock>
				</Button>
			</DataTemplate>", 96, "RiskEnabled"));
			grid.Columns.Add(Ui.TemplateColumn("Lado", @"<DataTemplate>
				<TextBlock Text='{Binding Side}' FontWeight='SemiBold'>
					<TextBlock.Style>
						<Style TargetType='TextBlock'>
							<Style.Triggers>
								<DataTrigger Binding='{Binding Side}' Value='Comprado'><Setter Property='Foreground' Value='{DynamicResource RkPositive}'/></DataTrigger>
								<DataTrigger Binding='{Binding Side}' Value='Vendido'><Setter Property='Foreground' Value='{DynamicResource RkNegative}'/></DataTrigger>
							</Style.Triggers>
						</Style>
					</TextBlock.Style>
				</TextBlock>
			</DataTemplate>", 86, "Side"));
			grid.Columns.Add(Ui.TemplateColumn("Posição", @"<DataTemplate>
				<Border CornerRadius='3' Padding='6,1' HorizontalAlignment='Left'>
					<Border.Style>
						<Style TargetType='Border'>
							<Style.Triggers>
								<DataTrigger Binding='{Binding Divergent}' Value='True'>
									<Setter Property='Background' Value='{DynamicResource RkWarning}'/>
									<Setter Property='ToolTip' Value='Fora de sincronia: diferente da posição do líder. Zere a conta ou use Sincronizar posições.'/>
								</DataTrigger>
							</Style.Triggers>
						</Style>
					</Border.Style>
					<TextBlock Text='{Binding Position}'/>
				</Border>
			</DataTemplate>", 72, "Position"));
			grid.Columns.Add(Ui.TextColumn("Ordens", "Orders", 66, null, true));
			grid.Columns.Add(Ui.TextColumn("Preço médio", "AvgPrice", 100, "#,0.00##;-#,0.00##;—", true));
			grid.Columns.Add(Ui.TemplateColumn("PnL", @"<DataTemplate>
				<TextBlock FontWeight='SemiBold'>
					<TextBlock.Text><Binding Path='PnL' StringFormat='#,0.00;-#,0.00;—'/></TextBlock.Text>
					<TextBlock.Style>
						<Style TargetType='TextBlock'>
							<Style.Triggers>
								<DataTrigger Binding='{Binding PnLSign}' Value='1'><Setter Property='Foreground' Value='{DynamicResource RkPositive}'/></DataTrigger>
								<DataTrigger Binding='{Binding PnLSign}' Value='-1'><Setter Property='Foreground' Value='{DynamicResource RkNegative}'/></DataTrigger>
							</Style.Triggers>
						</Style>
					</TextBlock.Style>
				</TextBlock>
			</DataTemplate>", 88, "PnL"));
			DataGridTemplateColumn statusColumn = Ui.TemplateColumn("Status", @"<DataTemplate>
				<TextBlock Text='{Binding Status}' ToolTip='{Binding Status}' TextWrapping='Wrap' TextTrimming='CharacterEllipsis'
						   FontSize='11' LineHeight='13' LineStackingStrategy='BlockLineHeight' MaxHeight='26' VerticalAlignment='Center'>
					<TextBlock.Style>
						<Style TargetType='TextBlock'>
							<Setter Property='Opacity' Value='0.8'/>
							<Style.Triggers>
								<DataTrigger Binding='{Binding StatusLevel}' Value='1'><Setter Property='Foreground' Value='{DynamicResource RkPositive}'/></DataTrigger>
								<DataTrigger Binding='{Binding StatusLevel}' Value='-1'><Setter Property='Foreground' Value='{DynamicResource RkNegative}'/><Setter Property='Opacity' Value='1'/></DataTrigger>
							</Style.Triggers>
						</Style>
					</TextBlock.Style>
				</TextBlock>
			</DataTemplate>", 100, "Status");
			// cresce para ocupar a sobra da janela:
			statusColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
			// The star width set just above is replaced by FitColumns, because "Status" is in
			// ColumnSizes; it matters only if that entry goes away.
			grid.Columns.Add(statusColumn);
			grid.Columns.Add(Ui.Centered(Ui.TemplateColumn("Zerar", @"<DataTemplate>
				<Button Content='✕' Tag='flatten' Style='{DynamicResource RkDangerButton}' Width='26' Height='24' Padding='0' FontSize='13' HorizontalAlignment='Center' ToolTip='Cancelar ordens e zerar esta conta neste instrumento'/>
			</DataTemplate>", 54)));
			// Must run after every column has been added; a column whose header is not a string,
			// or is missing from ColumnSizes, keeps the width given when it was created.
			FitColumns(grid);
			Ui.Sortable(grid, "Account", "Enabled", "MarketOnly", "ConvertToMarket", "Cross", "Reverse", "RiskEnabled");

			// Button clicks bubble up from the cell templates to the grid. The source button's
			// DataContext gives the row and its Tag picks the action. Clicks from buttons not
			// bound to a FollowerRow are ignored.
			grid.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
			{
				Button button = e.OriginalSource as Button;
				FollowerRow row = button == null ? null : button.DataContext as FollowerRow;
				if (row == null) return;
				if (button.Tag as string == "flatten") engine.FlattenRow(tab, row);
				else if (button.Tag as string == "risk")
				{
					// Modal, and owned by the window that holds this view.
					RiskDialog dialog = new RiskDialog(row) { Owner = Window.GetWindow(this) };
					dialog.ShowDialog();
				}
			}));
		}

		/// <summary>
		/// Raised when the left content height changes and after mode or method changes, so a host
		/// can recompute its minimum size from RequiredGridWidth and RequiredLeftHeight.
		/// </summary>
		public event Action MinimumSizeChanged;

		/// <summary>Largura em que a coluna Status do painel de seguidores deixa de estreitar: a soma das larguras mínimas
		/// das colunas visíveis mais o desconto da grade (margens + rolagem vertical). Se a grade ainda não montou o
		/// ScrollViewer, usa uma estimativa fixa para o desconto.</summary>
		public double RequiredGridWidth
		{
			get
			{
				// Only visible columns count, so hiding Ratio in exact-quantity mode lowers the
				// result by its 62 px minimum.
				double columns = accountsGrid.Columns.Where(column => column.Visibility == Visibility.Visible).Sum(column => column.MinWidth);
				ScrollViewer viewer = FindChild<ScrollViewer>(accountsGrid);
				if (viewer == null || viewer.ViewportWidth <= 0)
					return columns + 4 + SystemParameters.VerticalScrollBarWidth;
				// For example, a grid 900 wide with an 880 viewport gives 20 of overhead; when the
				// vertical bar is hidden its width is added, so the result still fits once rows
				// overflow.
				double overhead = accountsGrid.ActualWidth - viewer.ViewportWidth;
				if (viewer.ComputedVerticalScrollBarVisibility != Visibility.Visible)
					overhead += SystemParameters.VerticalScrollBarWidth;
				return columns + overhead + 2;
			}
		}

		public double GridWidth { get { return accountsGrid.ActualWidth; } }

		/// <summary>Altura dos campos da coluna esquerda medidos sem limite de altura.</summary>
		public double RequiredLeftHeight
		{
			get
			{
				// After layout, ExtentHeight is the full content height even when the viewport is
				// smaller.
				if (leftScroll.ViewportHeight > 0)
					return leftScroll.ExtentHeight + 2;
				// Ainda sem layout (viewport 0): mede o conteúdo direto.
				try
				{
					// Width 240 matches the left column, and unlimited height yields the natural
					// height.
					leftContent.Measure(new Size(240, double.PositiveInfinity));
					double height = leftContent.DesiredSize.Height;
					// Invalidates the measure taken with this artificial size, so the next layout
					// pass measures again under the real constraints.
					leftContent.InvalidateMeasure();
					return height;
				}
				// 0 = "desconhecido": uma falha de Measure num estado de layout transitório não derruba quem chama.
				catch { return 0; }
			}
		}

		/// <summary>Altura visível da coluna esquerda.</summary>
		public double LeftHeight { get { return leftScroll.ViewportHeight > 0 ? leftScroll.ViewportHeight : leftScroll.ActualHeight; } }

		/// <summary>
		/// Depth-first search of the visual tree that returns the first element of type T, checking
		/// each child before its descendants. It returns null when nothing matches, as before the
		/// DataGrid's template has been applied.
		/// </summary>
		private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
		{
			for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(parent, index);
				T found = child as T ?? FindChild<T>(child);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>Aplica a cada coluna o mínimo e o peso de estrela de ColumnSizes: larguras grandes (Status) ganham
		/// mais espaço quando a janela aumenta; pequenas crescem pouco.</summary>
		private static void FitColumns(DataGrid grid)
		{
			foreach (DataGridColumn column in grid.Columns)
			{
				double[] size;
				// Each entry is {minimum, star weight}: space beyond the minimums is shared by
				// weight, so Status at 2.2 gains about seven times what On at 0.30 gains. Headers
				// match by exact text, so renaming a header without updating ColumnSizes leaves
				// that column unsized.
				if (ColumnSizes.TryGetValue(column.Header as string ?? "", out size))
				{
					column.MinWidth = size[0];
					column.Width = new DataGridLength(size[1], DataGridLengthUnitType.Star);
				}
			}
		}

		/// <summary>
		/// Builds the remote followers section: a header with the count and on/off links, the grid
		/// bound to targets, and the ID entry row and empty caption at the bottom. The bottom items
		/// are docked before the grid is added, so the grid, added last, fills what remains.
		/// </summary>
		private UIElement BuildTargets()
		{
			DockPanel panel = new DockPanel();
			DockPanel header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 8) };
			TextBlock hint = Ui.Muted("máquinas que recebem as ordens desta aba pelo relay");
			hint.Margin = new Thickness(16, 0, 0, 0);
			DockPanel.SetDock(hint, Dock.Right);
			header.Children.Add(hint);
			header.Children.Add(Ui.SectionTitle("Seguidores remotos"));
			targetsCount.Margin = new Thickness(10, 0, 16, 0);
			header.Children.Add(targetsCount);
			targetsLinks.Orientation = Orientation.Horizontal;
			targetsLinks.Children.Add(Ui.Link("Ligar todos", () => SetAllTargets(true)));
			TextBlock allOff = Ui.Link("Desligar todos", () => SetAllTargets(false));
			allOff.Margin = new Thickness(12, 0, 0, 0);
			targetsLinks.Children.Add(allOff);
			header.Children.Add(targetsLinks);
			DockPanel.SetDock(header, Dock.Top);
			panel.Children.Add(header);

			StackPanel addBox = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
			newIdBox.Width = 200;
			// Typed IDs are upper-cased as they are entered; AddTarget still normalizes them.
			newIdBox.CharacterCasing = CharacterCasing.Upper;
			newIdBox.ToolTip = "ID remoto do seguidor (Enter para adicionar)";
			addBox.Children.Add(Ui.WithPlaceholder(newIdBox, "@RK-XXXX-XXXX-XXXX"));
			Button add = Ui.Button("+ Adicionar ID", (s, e) => AddTarget());
			add.Margin = new Thickness(6, 0, 0, 0);
			// Enter in the box behaves like the Add button.
			newIdBox.KeyDown += (s, e) => { if (e.Key == Key.Return) AddTarget(); };
			addBox.Children.Add(add);
			DockPanel.SetDock(addBox, Dock.Bottom);
			panel.Children.Add(addBox);
			DockPanel.SetDock(noTargetsText, Dock.Bottom);
			panel.Children.Add(noTargetsText);

			DataGrid grid = targetsGrid;
			grid.VerticalAlignment = VerticalAlignment.Top;
			grid.ItemsSource = targets;
			grid.Columns.Add(Ui.LedColumn("On", "Enabled", "Enviar ordens para este seguidor",
				"Unreachable", "Ligado, mas offline: não recebe as ordens enquanto estiver offline", Theme.Negative));
			DataGridTextColumn idColumn = Ui.TextColumn("ID remoto", "RemoteId", 190, null, true);
			// A monospaced font keeps the ID characters aligned.
			idColumn.FontFamily = new FontFamily("Consolas");
			grid.Columns.Add(idColumn);
			DataGridTemplateColumn descriptionColumn = Ui.EditTextColumn("Descrição (clique para editar)", "Description", "Nome para identificar este seguidor. Clique, digite e Enter.", 200);
			descriptionColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
			grid.Columns.Add(descriptionColumn);
			grid.Columns.Add(Ui.TemplateColumn("Status", @"<DataTemplate>
				<StackPanel Orientation='Horizontal'>
					<Ellipse Width='9' Height='9' VerticalAlignment='Center'>
						<Ellipse.Style>
							<Style TargetType='Ellipse'>
								<Setter Property='Fill' Value='{DynamicResource RkNeutral}'/>
								<Style.Triggers>
									<DataTrigger Binding='{Binding Online}' Value='True'><Setter Property='Fill' Value='{DynamicResource RkPositive}'/></DataTrigger>
								</Style.Triggers>
							</Style>
						</Ellipse.Style>
					</Ellipse>
					<TextBlock Margin='7,0,0,0' VerticalAlignment='Center'>
						<TextBlock.Style>
							<Style TargetType='TextBlock'>
								<Setter Property='Text' Value='Offline'/>
								<Setter Property='Opacity' Value='0.6'/>
								<Style.Triggers>
									<DataTrigger Binding='{Binding Online}' Value='True'><Setter Property='Text' Value='Online'/><Setter Property='Opacity' Value='1'/></DataTrigger>
								</Style.Triggers>
							</Style>
						</TextBlock.Style>
					</TextBlock>
				</StackPanel>
			</DataTemplate>", 110, "Online"));
			grid.Columns.Add(Ui.Centered(Ui.TemplateColumn("", @"<DataTemplate>
				<Button Content='Remover' Tag='remove' Height='24' Padding='12,0' HorizontalAlignment='Center'/>
			</DataTemplate>", 100)));
			Ui.Sortable(grid, "RemoteId", "Enabled", "Online");

			// Acts only on buttons tagged 'remove' whose DataContext is a RemoteTarget, and only
			// after the user confirms.
			grid.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) =>
			{
				Button button = e.OriginalSource as Button;
				RemoteTarget target = button == null ? null : button.DataContext as RemoteTarget;
				if (target == null || button.Tag as string != "remove") return;
				if (!Confirm("Remover " + target.RemoteId + "?")) return;
				// The tab's list is changed under engine.Sync, then the handler is detached and
				// the view copy is updated; markDirty records the removal, which no property
				// change would report.
				lock (engine.Sync) tab.RemoteTargets.Remove(target);
				target.PropertyChanged -= OnItemChanged;
				targets.Remove(target);
				markDirty();
			}));
			panel.Children.Add(grid);
			return panel;
		}

		private void UpdateTargetsHint()
		{
			// With no targets, the caption replaces the grid, and the count and links hide along
			// with it.
			noTargetsText.Visibility = targets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			targetsGrid.Visibility = targets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
			targetsCount.Visibility = targetsGrid.Visibility;
			targetsLinks.Visibility = targetsGrid.Visibility;
			UpdateTargetsCount();
		}

		private void UpdateTargetsCount()
		{
			// For example, one enabled target out of three reads "1 de 3 ligado", and two out of
			// three read "2 de 3 ligados".
			int enabled = targets.Count(t => t.Enabled);
			targetsCount.Text = enabled + " de " + targets.Count + (enabled == 1 ? " ligado" : " ligados");
		}

		/// <summary>
		/// Logging, the header count and markDirty for each target come from OnItemChanged as each
		/// Enabled value changes.
		/// </summary>
		private void SetAllTargets(bool enabled)
		{
			foreach (RemoteTarget target in targets)
				target.Enabled = enabled;
		}

		/// <summary>
		/// Normalizes the typed text with Identity.Normalize and refuses, with a warning, anything
		/// IsValidId rejects. This machine's own ID is accepted only after a Yes. An ID already on
		/// this tab is ignored silently, and the text stays in the box. The new target is
		/// subscribed before it is added, so its first toggle is already logged and saved.
		/// </summary>
		private void AddTarget()
		{
			string id = Identity.Normalize(newIdBox.Text);
			if (!Identity.IsValidId(id))
			{
				MessageBox.Show("ID inválido. O formato é @RK-XXXX-XXXX-XXXX.", "SolsaVan", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			if (id == engine.Identity.RemoteId)
			{
				// permitido de propósito (loopback para testes), mas confirmado:
				if (MessageBox.Show("Este é o ID desta própria máquina. Cadastrar mesmo assim para testar o modo remoto em loopback (as ordens vão ao relay e voltam para as abas Remotas desta máquina)?",
						"SolsaVan", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					return;
			}
			if (tab.RemoteTargets.Any(t => t.RemoteId == id))
				return;   // já cadastrado nesta aba
			RemoteTarget target = new RemoteTarget { RemoteId = id };
			target.PropertyChanged += OnItemChanged;
			// Same pattern as removal: the tab's list changes under engine.Sync, and the view copy
			// changes outside it.
			lock (engine.Sync) tab.RemoteTargets.Add(target);
			targets.Add(target);
			newIdBox.Text = "";
			markDirty();
		}

		/// <summary>
		/// Writes only when the selector holds an instrument whose full name differs, so an empty
		/// selector never clears the stored name here, and the tab is not written when the names
		/// already match.
		/// </summary>
		private void SyncInstrumentName()
		{
			Instrument chosen = instrumentSelector.Instrument;
			if (chosen != null && chosen.FullName != tab.Instrument)
				tab.Instrument = chosen.FullName;
		}

		/// <summary>Atualiza a lista de contas e as linhas a partir das contas conectadas do NinjaTrader.</summary>
		public void RefreshLive()
		{
			// Runs first so that UpdateLive works with the instrument the selector shows.
			SyncInstrumentName();
			List<Account> accounts;
			// Account.All is enumerated under its own lock and copied, so the rest works on a
			// snapshot of connected accounts sorted by name.
			lock (Account.All)
				accounts = Account.All.Where(a => a.ConnectionStatus == ConnectionStatus.Connected).OrderBy(a => a.Name).ToList();
			List<string> accountNames = accounts.Select(a => a.Name).ToList();
			// A saved leader that is not connected stays at the top of the choices, so the combo
			// can still show it.
			if (!string.IsNullOrEmpty(tab.LeaderAccount) && !accountNames.Contains(tab.LeaderAccount))
				accountNames.Insert(0, tab.LeaderAccount);
			// The choices are replaced only when the names or their order differ.
			if (!accountNames.SequenceEqual(leaderChoices))
			{
				// Clearing the items drops the combo's selection, and the two-way binding would
				// write that to tab.LeaderAccount and re-enter this method through OnTabChanged; so
				// the binding is lifted while refilling, the name saved before clearing is selected
				// again, and the binding is set back on the unchanged tab.
				string previousLeaderChoice = tab.LeaderAccount;
				BindingOperations.ClearBinding(leaderCombo, Selector.SelectedItemProperty);
				leaderChoices.Clear();
				foreach (string name in accountNames) leaderChoices.Add(name);
				leaderCombo.SelectedItem = previousLeaderChoice;
				leaderCombo.SetBinding(Selector.SelectedItemProperty, Ui.TwoWay("LeaderAccount", tab));
			}

			// locais: todas menos a líder; remoto: todas.
			List<Account> followers = accounts.Where(a => tab.Mode == TabMode.Remote || a.Name != tab.LeaderAccount).ToList();
			// Followers are every connected account except the leader in Local mode, and all of
			// them in Remote mode. Rows of accounts no longer listed leave the view only; their
			// FollowerRow stays in tab.Followers with its settings.
			foreach (FollowerRow row in visibleRows.Where(r => !followers.Any(a => a.Name == r.Account)).ToList())
				visibleRows.Remove(row);
			// Reorders in place by Insert and Move instead of clearing. For example, a view of [B,
			// A] with followers [A, B, C] moves A from 1 to 0, finds B already at 1, and inserts C
			// at 2.
			for (int index = 0; index < followers.Count; index++)
			{
				FollowerRow row = RowFor(followers[index].Name);
				int existing = visibleRows.IndexOf(row);
				if (existing < 0) visibleRows.Insert(index, row);
				else if (existing != index) visibleRows.Move(existing, index);
			}
			emptyText.Visibility = visibleRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			// The count text is refreshed here on each pass, singular when exactly one row is on.
			int enabled = visibleRows.Count(r => r.Enabled);
			enabledCount.Text = enabled + " de " + visibleRows.Count + (enabled == 1 ? " ligada" : " ligadas");

			// Live values are filled for every follower row, then the total is recomputed from
			// them.
			foreach (Account account in followers)
				UpdateLive(RowFor(account.Name), account);
			UpdatePnlTotal();
		}

		private void UpdatePnlTotal()
		{
			// Only enabled rows count. For example, 120.456 and −20.1 sum to 100.356, which rounds
			// to 100.36 and shows as "$ 100.36"; a negative total shows as "-$ " followed by its
			// absolute value.
			double total = Math.Round(visibleRows.Where(r => r.Enabled).Sum(r => r.PnL), 2);
			pnlTotal.Text = (total < 0 ? "-$ " : "$ ") + Math.Abs(total).ToString("#,0.00");
			int sign = Math.Sign(total);
			// The brush is re-applied only when the sign changes.
			if (sign == pnlTotalSign) return;
			pnlTotalSign = sign;
			Ui.Skin(pnlTotal, TextBlock.ForegroundProperty, sign > 0 ? Theme.Positive : sign < 0 ? Theme.Negative : Theme.Text);
		}

		/// <summary>
		/// Reuses the tab's existing FollowerRow for the account, so per-account settings survive
		/// an account disconnecting and reconnecting; a new row is added to tab.Followers under
		/// engine.Sync.
		/// </summary>
		private FollowerRow RowFor(string account)
		{
			FollowerRow row = tab.Followers.FirstOrDefault(r => r.Account == account);
			if (row == null)
			{
				row = new FollowerRow { Account = account };
				lock (engine.Sync) tab.Followers.Add(row);
			}
			if (!rowsHooked.Contains(row))
			{
				rowsHooked.Add(row);
				row.PropertyChanged += OnItemChanged;
			}
			return row;
		}

		/// <summary>Preenche status/posição/PnL da linha com o estado atual da conta no NinjaTrader.</summary>
		private void UpdateLive(FollowerRow row, Account account)
		{
			string root = ContractMap.Root(tab.Instrument);
			// CrossTarget is filled even for disabled rows, so the Cruzar column shows the
			// equivalent contract, or a dash when ContractMap has none.
			row.CrossTarget = ContractMap.CrossRoot(root) ?? "—";
			// With Cross checked, the row tracks ContractMap.Cross of the tab instrument instead
			// of the instrument itself.
			string replicaName = row.Cross ? ContractMap.Cross(tab.Instrument) : tab.Instrument;
			Instrument instrument = Resolve(replicaName);
			// An unresolved instrument or a disabled row shows all zeros, the order count
			// included.
			if (instrument == null || !row.Enabled)
			{
				row.Side = "";
				row.Position = 0;
				row.Orders = 0;
				row.AvgPrice = 0;
				row.PnL = 0;
				return;
			}
			LivePrices.Watch(instrument);   // o PnL abaixo usa o preço desta assinatura
			Position position;
			// Only a non-flat position on that exact instrument counts; each account collection is
			// read under its own lock.
			lock (account.Positions)
				position = account.Positions.FirstOrDefault(p => p.Instrument == instrument && p.MarketPosition != MarketPosition.Flat);
			int orders;
			lock (account.Orders)
				orders = account.Orders.Count(o => o.Instrument == instrument && !Order.IsTerminalState(o.OrderState));
			row.Orders = orders;
			if (position == null)
			{
				row.Side = "";
				row.Position = 0;
				row.AvgPrice = 0;
				row.PnL = 0;
				return;
			}
			row.Side = position.MarketPosition == MarketPosition.Long ? "Comprado" : "Vendido";
			row.Position = position.Quantity;
			row.AvgPrice = position.AveragePrice;
			try
			{
				// com o último preço de LivePrices quando disponível:
				double last;
				double age;
				double pnl = LivePrices.TryGet(position.Instrument, out last, out age)
					? position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, last)
					: position.GetUnrealizedProfitLoss(PerformanceUnit.Currency, 0);
				// A NaN or infinite result, and any exception from the calculation, is shown as 0.
				row.PnL = double.IsNaN(pnl) || double.IsInfinity(pnl) ? 0 : pnl;
			}
			catch
			{
				row.PnL = 0;
			}
		}

		/// <summary>
		/// An empty name gives null without a lookup; any other name is looked up once, and the
		/// result is kept in instrumentCache.
		/// </summary>
		private Instrument Resolve(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			Instrument cached;
			if (!instrumentCache.TryGetValue(name, out cached))
				instrumentCache[name] = cached = Instrument.GetInstrument(name);
			return cached;
		}

		/// <summary>
		/// Mode changes both the visible panels and which accounts follow, since the leader is
		/// excluded only in Local, so it triggers ApplyMode and RefreshLive; a new leader also
		/// changes the follower list.
		/// </summary>
		private void OnTabChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Mode") ApplyMode();
			if (e.PropertyName == "Method") ApplyMethod();
			if (e.PropertyName == "Mode" || e.PropertyName == "LeaderAccount") RefreshLive();
			if (e.PropertyName == "ReceiveRemote") Log.Info(tab.Header + ": recebimento de ordens remotas " + (tab.ReceiveRemote ? "ligado" : "desligado"));
			if (SavedProperties.Contains(e.PropertyName)) markDirty();
		}

		/// <summary>
		/// Serves every FollowerRow and RemoteTarget this view subscribes to and tells them apart
		/// by type. Turning a follower on asks the engine for an early position check through
		/// AuditSoon, and toggling a target updates the header count.
		/// </summary>
		private void OnItemChanged(object sender, PropertyChangedEventArgs e)
		{
			FollowerRow row = sender as FollowerRow;
			if (row != null && e.PropertyName == "Enabled")
			{
				Log.Info(row.Account + (row.Enabled ? " ligada" : " desligada") + " em " + tab.Header + " (" + tab.ModeLabel + ")");
				if (row.Enabled) engine.AuditSoon();   // conta acabou de ligar: confere a posição em breve
			}
			RemoteTarget target = sender as RemoteTarget;
			if (target != null && e.PropertyName == "Enabled")
			{
				Log.Info("Seguidor remoto " + target.RemoteId + (target.Enabled ? " ligado" : " desligado") + " em " + tab.Header);
				UpdateTargetsCount();
			}
			if (SavedProperties.Contains(e.PropertyName)) markDirty();
		}

		/// <summary>
		/// A single set holds the persisted property names of the tab, follower rows and targets
		/// together; a new persisted property on any of them must be added here, or its changes
		/// will not call markDirty.
		/// </summary>
		private static readonly HashSet<string> SavedProperties = new HashSet<string>
		{
			"Account", "Enabled", "Ratio", "MarketOnly", "Cross", "Reverse", "RiskEnabled", "MaxDailyLoss", "ConvertToMarket",
			"RemoteId", "Description", "Instrument", "Mode", "LeaderAccount", "Method", "ReceiveRemote", "TargetsHeight"
		};

		/// <summary>Larguras das colunas da grade de contas (piso sugerido, peso de estrela) para caberem sem rolagem horizontal.</summary>
		private static readonly Dictionary<string, double[]> ColumnSizes = new Dictionary<string, double[]>
		{
			{ "On", new[] { 48.0, 0.30 } },
			{ "Conta", new[] { 88.0, 1.6 } },
			{ "Ratio", new[] { 62.0, 0.50 } },
			{ "Só mercado", new[] { 62.0, 0.50 } },
			{ "Lim. → Mercado", new[] { 62.0, 0.50 } },
			{ "Cruzar", new[] { 64.0, 0.6 } },
			{ "Inverter", new[] { 56.0, 0.5 } },
			{ "Risco", new[] { 68.0, 0.6 } },
			{ "Lado", new[] { 74.0, 0.7 } },
			{ "Posição", new[] { 58.0, 0.5 } },
			{ "Ordens", new[] { 56.0, 0.5 } },
			{ "Preço médio", new[] { 68.0, 0.8 } },
			{ "PnL", new[] { 68.0, 0.8 } },
			{ "Status", new[] { 90.0, 2.2 } },
			{ "Zerar", new[] { 66.0, 0.30 } }
		};

		/// <summary>
		/// Local tabs show the leader picker and the remote followers section; Remote tabs show
		/// this machine's ID and the receive switch instead. The targets row height is re-applied
		/// because it depends on the mode.
		/// </summary>
		private void ApplyMode()
		{
			bool local = tab.Mode == TabMode.Local;
			localPanel.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
			remotePanel.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
			targetsSection.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
			ApplyTargetsHeight();
			if (MinimumSizeChanged != null) MinimumSizeChanged();
		}

		private void ApplyMethod()
		{
			// Showing or hiding the Ratio column changes RequiredGridWidth, so the minimum-size
			// notice follows.
			ratioColumn.Visibility = tab.Method == CopyMethod.Ratio ? Visibility.Visible : Visibility.Collapsed;
			if (MinimumSizeChanged != null) MinimumSizeChanged();
		}

		/// <summary>
		/// Returns true only when the user answers Yes.
		/// </summary>
		private static bool Confirm(string text)
		{
			return MessageBox.Show(text, "SolsaVan", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
		}
	}
}
