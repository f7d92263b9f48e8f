/*
 * Builds the add-on window's themed WPF controls and data-grid columns in code, mostly by parsing
 * XAML snippets through Xaml, which adds the WPF namespaces to each snippet's root element. Colors
 * come from named theme resources through DynamicResource or Skin, so every control changes with
 * the host theme without being rebuilt. Styles are built on first use and cached per thread. Grid
 * sets up a table's row, cell and header look, and then the column factories, Sortable and the
 * edit handlers add behavior to it. A drop-down that opens with a list that does not show is
 * reported to the log.
 */
namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Data;
	using System.Windows.Input;
	using System.Windows.Markup;
	using System.Windows.Media;

	/// <summary>
	/// The window's look. Our controls skin themselves by referencing the host's theme
	/// resources, so changing the theme changes the window with it.
	/// </summary>
	internal static class Ui
	{
		/// <summary>
		/// Spliced into each snippet's root tag by Xaml; the x prefix is declared here so snippets
		/// can use x:Name and x:Null without declaring it themselves.
		/// </summary>
		const string    Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
		                      "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

		/// <summary>
		/// Shared height for buttons, combos, text boxes and combo items. ComboBoxItemStyle
		/// concatenates it into XAML using the current culture, so it should stay a whole number: a
		/// fraction could be written with a comma, which XAML cannot read.
		/// </summary>
		public const double	ControlHeight		= 28;

		/// <summary>
		/// Lazily built style cache. Because the fields are ThreadStatic, each thread starts with
		/// null and builds its own copies, so a window on another UI thread never receives a style
		/// parsed on a different thread.
		/// </summary>
		[ThreadStatic] static Style	flatButton			;
		[ThreadStatic] static Style	dangerIconButton	;
		[ThreadStatic] static Style	tabCloseButton		;
		[ThreadStatic] static Style	checkBox			;
		[ThreadStatic] static Style	segment             ;
		[ThreadStatic] static Style	comboBox			;
		[ThreadStatic] static Style	comboBoxItem		;
		[ThreadStatic] static Style	tabControl			;
		[ThreadStatic] static Style	tabItem				;
		[ThreadStatic] static Style	rowSplitter			;
		[ThreadStatic] static Style	leftHeader			;
		[ThreadStatic] static Style	centeredHeader		;
		[ThreadStatic] static Style	editBox				;

		// {0} padding   {1} text alignment
		const string HeaderXaml =
			"<Style TargetType='DataGridColumnHeader'>" +
			"<Setter Property='Background' Value='{DynamicResource RkSurface}'/>" +
			"<Setter Property='Foreground' Value='{DynamicResource RkText}'/>" +
			"<Setter Property='BorderBrush' Value='{DynamicResource RkBorder}'/>" +
			"<Setter Property='BorderThickness' Value='0,0,1,1'/>" +
			"<Setter Property='Padding' Value='{0}'/>" +
			"<Setter Property='FontWeight' Value='SemiBold'/>" +
			"<Setter Property='HorizontalContentAlignment' Value='{1}'/>" +
			"<Setter Property='VerticalContentAlignment' Value='Center'/>" +
			// Long headers ('Preço médio') wrap to two lines when the column is narrow instead of
			// being cut. The arrow shows the sorted column (the theme's own arrow is gone with the
			// custom colors).
			"<Setter Property='ContentTemplate'><Setter.Value><DataTemplate>" +
			"<TextBlock TextWrapping='Wrap' TextAlignment='{1}'><Run Text='{Binding Mode=OneWay}'/><Run x:Name='arrow' Text='' FontSize='9'/></TextBlock>" +
			"<DataTemplate.Triggers>" +
			"<DataTrigger Binding='{Binding SortDirection, RelativeSource={RelativeSource AncestorType=DataGridColumnHeader}}' Value='Ascending'><Setter TargetName='arrow' Property='Text' Value=' ▲'/></DataTrigger>" +
			"<DataTrigger Binding='{Binding SortDirection, RelativeSource={RelativeSource AncestorType=DataGridColumnHeader}}' Value='Descending'><Setter TargetName='arrow' Property='Text' Value=' ▼'/></DataTrigger>" +
			"</DataTemplate.Triggers></DataTemplate></Setter.Value></Setter></Style>";

		/// <summary>The flat button with a border and a hover shade.</summary>
		public static Style FlatButtonStyle
		{ get { return flatButton ?? (flatButton = Xaml<Style>(ButtonXaml("{DynamicResource BackgroundTextInput}", "{DynamicResource RkHover}", "{DynamicResource RkBorder}", ""))); } }

		/// <summary>An icon button: transparent until the cursor is over it, then shaded in the negative color.</summary>
		public static Style DangerIconButtonStyle
		{ get { return dangerIconButton ?? (dangerIconButton = Xaml<Style>(ButtonXaml("Transparent", "{DynamicResource RkNegative}", "Transparent", ""))); } }

		/// <summary>The tab's close button: dimmed on the selected tab, fully shown on the tab under the cursor, hidden on the rest.</summary>
		public static Style TabCloseButtonStyle
		{ get { return tabCloseButton ?? (tabCloseButton = Xaml<Style>(ButtonXaml("Transparent", "{DynamicResource RkNegative}", "Transparent",
			@"<Setter Property='Opacity' Value='0'/>
			<Setter Property='IsHitTestVisible' Value='False'/>
			<Style.Triggers>
				<DataTrigger Binding='{Binding IsSelected, RelativeSource={RelativeSource AncestorType=TabItem}}' Value='True'>
					<Setter Property='Opacity' Value='0.7'/><Setter Property='IsHitTestVisible' Value='True'/>
				</DataTrigger>
				<DataTrigger Binding='{Binding IsMouseOver, RelativeSource={RelativeSource AncestorType=TabItem}}' Value='True'>
					<Setter Property='Opacity' Value='1'/><Setter Property='IsHitTestVisible' Value='True'/>
				</DataTrigger>
			</Style.Triggers>"))); } }

		/// <summary>
		/// Builds the shared button template. background, hover and border are spliced in as
		/// attribute values, either a color name or a DynamicResource reference. extra is appended
		/// inside the Style after the Template setter, so it can add setters and a Style.Triggers
		/// block.
		/// </summary>
		static string ButtonXaml(string background, string hover, string border, string extra)
		{
			// The hover color sits in a separate border that fades from 0 to 1 over the base, so
			// Background stays template-bound. Pressed dims the whole button to 0.75 and disabled
			// dims it to 0.4. The disabled trigger comes last, so it wins if both apply.
			return
				"<Style TargetType='Button'>" +
				"<Setter Property='Cursor' Value='Hand'/>" +
				"<Setter Property='Foreground' Value='{DynamicResource RkText}'/>" +
				"<Setter Property='Background' Value='" + background + "'/>" +
				"<Setter Property='BorderBrush' Value='" + border + "'/>" +
				"<Setter Property='Padding' Value='12,0'/>" +
				"<Setter Property='Focusable' Value='False'/>" +
				"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>" +
				"<Grid x:Name='bd'>" +
				"<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='3'/>" +
				"<Border x:Name='hover' Background='" + hover + "' Opacity='0' CornerRadius='3'/>" +
				"<ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>" +
				"<ControlTemplate.Triggers>" +
				"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hover' Property='Opacity' Value='1'/></Trigger>" +
				"<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.75'/></Trigger>" +
				"<Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.4'/></Trigger>" +
				"</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>" +
				extra +
				"</Style>";
		}

		/// <summary>The checkbox that replaces WPF's default look: a rounded box filled with the accent color when checked.</summary>
		public static Style CheckBoxStyle
		{ get { return checkBox ?? (checkBox = Xaml<Style>(
			"<Style TargetType='CheckBox'>" +
			"<Setter Property='Cursor' Value='Hand'/><Setter Property='Focusable' Value='False'/>" +
			"<Setter Property='Foreground' Value='{DynamicResource RkText}'/>" +
			"<Setter Property='VerticalContentAlignment' Value='Center'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>" +
			"<StackPanel Orientation='Horizontal' Background='Transparent'>" +
			"<Border x:Name='box' Width='16' Height='16' CornerRadius='3' BorderThickness='1.5' BorderBrush='{DynamicResource RkControlBorder}' Background='Transparent' VerticalAlignment='Center'>" +
			"<Path x:Name='mark' Data='M 3,8 L 6.5,11.5 L 13,4.5' Stroke='White' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed' Margin='-1.5'/>" +
			"</Border>" +
			"<ContentPresenter x:Name='content' Margin='8,0,0,0' VerticalAlignment='Center' RecognizesAccessKey='True'/></StackPanel>" +
			// Without this the empty presenter's 8px margin still reserved room for a label that
			// is not there, and a lone checkbox sat left of center in its slot.
			"<ControlTemplate.Triggers>" +
			"<Trigger Property='Content' Value='{x:Null}'><Setter TargetName='content' Property='Margin' Value='0'/></Trigger>" +
			"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='{DynamicResource RkAccent}'/></Trigger>" +
			"<Trigger Property='IsChecked' Value='True'><Setter TargetName='box' Property='Background' Value='{DynamicResource RkAccent}'/><Setter TargetName='box' Property='BorderBrush' Value='{DynamicResource RkAccent}'/><Setter TargetName='mark' Property='Visibility' Value='Visible'/></Trigger>" +
			"</ControlTemplate.Triggers>" +
			"</ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>A radio button drawn as one segment of a toggle bar: the checked segment is filled with the accent color.</summary>
		public static Style SegmentStyle
		{ get { return segment ?? (segment = Xaml<Style>(
			"<Style TargetType='RadioButton'><Setter Property='Cursor' Value='Hand'/><Setter Property='Focusable' Value='False'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>" +
			"<Border x:Name='bd' BorderThickness='1' BorderBrush='{DynamicResource RkBorder}' Background='{DynamicResource BackgroundTextInput}'>" +
			"<TextBlock x:Name='tx' Text='{TemplateBinding Content}' HorizontalAlignment='Center' VerticalAlignment='Center' Foreground='{DynamicResource RkTextMuted}'/></Border>" +
			"<ControlTemplate.Triggers>" +
			"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='tx' Property='Foreground' Value='{DynamicResource RkText}'/></Trigger>" +
			"<Trigger Property='IsChecked' Value='True'><Setter TargetName='bd' Property='Background' Value='{DynamicResource RkAccent}'/><Setter TargetName='bd' Property='BorderBrush' Value='{DynamicResource RkAccent}'/><Setter TargetName='tx' Property='Foreground' Value='White'/><Setter TargetName='tx' Property='FontWeight' Value='SemiBold'/></Trigger>" +
			"</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>The tabs: the tab strip sits at the bottom, below the selected content.</summary>
		public static Style TabControlStyle
		{ get { return tabControl ?? (tabControl = Xaml<Style>(
			"<Style TargetType='TabControl'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TabControl'>" +
			"<DockPanel><Border DockPanel.Dock='Bottom' Background='{DynamicResource RkSurface}' BorderBrush='{DynamicResource RkBorder}' BorderThickness='0,1,0,0'>" +
			"<TabPanel IsItemsHost='True' Margin='6,0,0,0'/></Border>" +
			"<ContentPresenter ContentSource='SelectedContent'/></DockPanel></ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>
		/// Tab headers stay muted until hovered. A selected tab takes the window background, a 2px
		/// accent line along its top edge and accent text. The Selected trigger is listed after the
		/// hover trigger, so a selected tab keeps its look under the cursor.
		/// </summary>
		public static Style TabItemStyle
		{ get { return tabItem ?? (tabItem = Xaml<Style>(
			"<Style TargetType='TabItem'><Setter Property='Foreground' Value='{DynamicResource RkTextMuted}'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TabItem'>" +
			// The cursor belongs on the header only: set on the TabItem it also covered the whole
			// tab content.
			"<Grid Margin='0,-1,1,0' Cursor='Hand'>" +
			"<Border x:Name='bd' Background='Transparent'/>" +
			"<Border x:Name='line' Height='2' VerticalAlignment='Top' Background='Transparent'/>" +
			"<ContentPresenter ContentSource='Header' Margin='12,7,6,7' VerticalAlignment='Center'/></Grid>" +
			"<ControlTemplate.Triggers>" +
			"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='{DynamicResource RkHover}'/><Setter Property='Foreground' Value='{DynamicResource RkText}'/></Trigger>" +
			"<Trigger Property='IsSelected' Value='True'><Setter TargetName='bd' Property='Background' Value='{DynamicResource BackgroundMainWindow}'/><Setter TargetName='line' Property='Background' Value='{DynamicResource RkAccent}'/><Setter Property='Foreground' Value='{DynamicResource RkAccentText}'/></Trigger>" +
			"</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>The cards' resize handle: a badge (grip) rather than a bar.</summary>
		public static Style RowSplitterStyle
		{ get { return rowSplitter ?? (rowSplitter = Xaml<Style>(
			"<Style TargetType='GridSplitter'>" +
			"<Setter Property='Cursor' Value='SizeNS'/><Setter Property='Focusable' Value='False'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='GridSplitter'>" +
			"<Grid Background='Transparent'><Border x:Name='grip' Width='40' Height='3' CornerRadius='1.5' Background='{DynamicResource RkBorder}' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>" +
			"<ControlTemplate.Triggers>" +
			"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='grip' Property='Background' Value='{DynamicResource RkControlBorder}'/></Trigger>" +
			"<Trigger Property='IsDragging' Value='True'><Setter TargetName='grip' Property='Background' Value='{DynamicResource RkAccent}'/></Trigger>" +
			"</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>Parses a XAML snippet, adding the WPF namespaces to its root element.</summary>
		public static T Xaml<T>(string xaml)
		{
			// Finds where the root element's name ends: the first space, '>' or '/' after the
			// opening '<'. For "<Style TargetType='Button'>" this is index 6, and for
			// "<DataTemplate>" it is the '>' at index 13. A snippet without any of these yields -1
			// and Substring throws, so every snippet must start with a tag.
			int end = xaml.IndexOfAny(new[] { ' ', '>', '/' }, 1);
			// Inserts the namespaces right after the tag name, turning "<Style TargetType=...>"
			// into "<Style xmlns=... xmlns:x=... TargetType=...>", and parses the result. The cast
			// throws if the root is not a T.
			return (T)XamlReader.Parse(xaml.Substring(0, end) + " " + Ns + xaml.Substring(end));
		}

		/// <summary>Binds a property to a theme resource, so it follows theme changes.</summary>
		public static void Skin(FrameworkElement e, DependencyProperty prop, string key)
		{ e.SetResourceReference(prop, key); }

		/// <summary>
		/// A bold field label. top sets the space above it (12 by default), and the 5 below keeps
		/// it close to the control it names.
		/// </summary>
		public static TextBlock Label(string text, double top = 12)
		{
			TextBlock l = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, 5) };
			Skin(l, TextBlock.ForegroundProperty, Theme.Text);
			return l;
		}

		/// <summary>
		/// A 13pt bold title, centered vertically so it lines up with controls placed beside it in
		/// a row.
		/// </summary>
		public static TextBlock SectionTitle(string text)
		{
			TextBlock l = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
			Skin(l, TextBlock.ForegroundProperty, Theme.Text);
			return l;
		}

		/// <summary>
		/// Muted text centered vertically, for use inline next to controls.
		/// </summary>
		public static TextBlock Muted(string text)
		{
			TextBlock l = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
			Skin(l, TextBlock.ForegroundProperty, Theme.TextMuted);
			return l;
		}

		/// <summary>
		/// Small wrapping help text with 4px above it, in the muted color.
		/// </summary>
		public static TextBlock Caption(string text)
		{
			TextBlock l = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
			Skin(l, TextBlock.ForegroundProperty, Theme.TextMuted);
			return l;
		}

		/// <summary>
		/// click may be null. In that case no handler is attached, and the caller can wire Click or
		/// Command later.
		/// </summary>
		public static Button Button(string text, RoutedEventHandler click = null)
		{
			Button b = new Button { Content = text, Height = ControlHeight, Style = FlatButtonStyle };
			if (click != null) b.Click += click;
			return b;
		}

		/// <summary>
		/// The label goes in Content. CheckBoxStyle drops the label margin when Content is null, so
		/// null gives a bare box.
		/// </summary>
		public static CheckBox CheckBox(string text, bool isChecked)
		{ return new CheckBox { Content = text, IsChecked = isChecked, Style = CheckBoxStyle }; }

		/// <summary>
		/// A combo drawn from scratch: a bordered toggle with a drawn arrow, the selected item,
		/// and a popup holding the items.
		/// </summary>
		public static Style ComboBoxStyle
		{ get { return comboBox ?? (comboBox = Xaml<Style>(
			"<Style TargetType='ComboBox'><Setter Property='Foreground' Value='{DynamicResource RkText}'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Focusable' Value='False'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'>" +
			"<Grid><ToggleButton Focusable='False' ClickMode='Press' IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>" +
			"<ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Grid>" +
			"<Border Background='{DynamicResource BackgroundTextInput}' BorderBrush='{DynamicResource RkBorder}' BorderThickness='1' CornerRadius='3'/>" +
			"<Border x:Name='hover' Background='{DynamicResource RkHover}' CornerRadius='3' Opacity='0'/>" +
			// The arrow is drawn as a path.
			"<Path Data='M 0,0 L 4.5,4.5 L 9,0' Stroke='{DynamicResource RkText}' StrokeThickness='1.6' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,1,10,0'/></Grid>" +
			"<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hover' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton>" +
			"<ContentPresenter IsHitTestVisible='False' Margin='9,0,28,0' VerticalAlignment='Center' HorizontalAlignment='Left'" +
			" Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'/>" +
			"<Popup IsOpen='{TemplateBinding IsDropDownOpen}' Placement='Bottom' VerticalOffset='2' AllowsTransparency='False' Focusable='False' PopupAnimation='None'>" +
			"<Border MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='320'" +
			" Background='{DynamicResource BackgroundMainWindow}' BorderBrush='{DynamicResource RkBorder}' BorderThickness='1'>" +
			// The scroll viewer ignores any global style.
			"<ScrollViewer Style='{x:Null}' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'><ItemsPresenter Margin='0,3'/></ScrollViewer>" +
			"</Border></Popup></Grid></ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>
		/// Each item is ControlHeight tall. An accent overlay shows at 0.18 opacity while
		/// highlighted and at 0.35 while selected. The Selected trigger is listed second, so a
		/// highlighted selected item shows the stronger shade.
		/// </summary>
		public static Style ComboBoxItemStyle
		{ get { return comboBoxItem ?? (comboBoxItem = Xaml<Style>(
			"<Style TargetType='ComboBoxItem'><Setter Property='Foreground' Value='{DynamicResource RkText}'/><Setter Property='Cursor' Value='Hand'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'>" +
			"<Grid Height='" + ControlHeight + "'><Border x:Name='bg' Background='{DynamicResource RkAccent}' Opacity='0'/>" +
			"<ContentPresenter Margin='9,0' VerticalAlignment='Center'/></Grid>" +
			"<ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.18'/></Trigger>" +
			"<Trigger Property='IsSelected' Value='True'><Setter TargetName='bg' Property='Opacity' Value='0.35'/></Trigger></ControlTemplate.Triggers>" +
			"</ControlTemplate></Setter.Value></Setter></Style>")); } }

		/// <summary>
		/// Creates a combo with the custom template and item style. Because of the custom template,
		/// a toggle bound two-way to IsDropDownOpen opens the popup on mouse press, and the
		/// selected item shows through a presenter that ignores hits, so clicks on its text reach
		/// the toggle.
		/// </summary>
		public static ComboBox ComboBox()
		{
			// In ComboBoxStyle the popup's MinWidth is bound to the combo's ActualWidth, so the
			// list is never narrower than the box. It is capped at 320 high and scrolls beyond
			// that.
			ComboBox c = new ComboBox
			{
				Height = ControlHeight, Style = ComboBoxStyle, ItemContainerStyle = ComboBoxItemStyle
			};
			// Once the drop-down has opened, checks whether its list actually rendered.
			c.DropDownOpened += (sender, e) =>
				c.Dispatcher.BeginInvoke(new Action(() => CheckDropDown(c)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			// The check is queued at ApplicationIdle so it runs after the popup has done its
			// layout. Measured any earlier, a healthy list could still report a height of zero.
			return c;
		}

		/// <summary>
		/// Logs a warning when an open drop-down with items shows a list under 10px tall. The
		/// warning carries the item count, the container generator's status, the popup's open state
		/// and size, the items panel's size, and any application-wide implicit styles for the
		/// list's part types. Any failure while checking is caught and logged at info level, so the
		/// check never disturbs the drop-down itself.
		/// </summary>
		static void CheckDropDown(ComboBox combo)
		{
			try
			{
				// The drop-down may have closed while the check was queued. An empty list is
				// expected to render empty, so it is not reported.
				if (!combo.IsDropDownOpen || combo.Items.Count == 0) return;
				Popup popup = null;
				ItemsPresenter presenter = null;
				// The popup's content lives in its own tree, so a walk from the combo stops at the
				// Popup. A second walk then starts at its Child. Each closure keeps only the first
				// match it sees.
				Walk(combo, d => { if (popup == null) popup = d as Popup; });
				FrameworkElement root = popup == null ? null : popup.Child as FrameworkElement;
				if (root != null) Walk(root, d => { if (presenter == null) presenter = d as ItemsPresenter; });
				// A missing presenter counts as not rendered and is reported, as is one shorter
				// than 10px.
				if (presenter != null && presenter.ActualHeight >= 10) return;
				StringBuilder s = new StringBuilder("Lista suspensa abriu vazia: itens=" + combo.Items.Count +
					" gerador=" + combo.ItemContainerGenerator.Status + " popup=" + (popup == null ? "não achado" : popup.IsOpen +
					" " + (root == null ? "sem conteúdo" : root.ActualWidth.ToString("0") + "x" + root.ActualHeight.ToString("0"))) +
					" itens=" + (presenter == null ? "não achado" : presenter.ActualWidth.ToString("0") + "x" + presenter.ActualHeight.ToString("0")));
				// Lists the global styles for the list's parts, since one of them may hide it.
				foreach (Type t in new[] { typeof(ScrollViewer), typeof(ScrollContentPresenter), typeof(ItemsPresenter), typeof(StackPanel), typeof(ComboBoxItem), typeof(Border) })
				{
					// Application.Current can be null when the host runs no WPF Application
					// object. Without this check, the style lookup would be skipped by the catch
					// instead of just that part of the report.
					Style g = Application.Current == null ? null : Application.Current.TryFindResource(t) as Style;
					if (g != null) s.Append(" | estilo global " + t.Name + (g.BasedOn != null ? " (baseado em outro)" : ""));
				}
				Log.Warn(s.ToString());
			}
			catch (Exception ex) { Log.Info("Verificação da lista suspensa falhou: " + ex.Message); }
		}

		/// <summary>
		/// Visits root and then every visual descendant, depth first in child order. It has no
		/// early exit, so the whole tree is walked even after the visitor has found what it needs.
		/// </summary>
		static void Walk(DependencyObject root, Action<DependencyObject> visit)
		{
			visit(root);
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) Walk(VisualTreeHelper.GetChild(root, i), visit);
		}

		/// <summary>
		/// The height is fixed, so the text is centered vertically with a little side padding
		/// instead of sitting at the top.
		/// </summary>
		public static TextBox TextBox(string text = "", bool monospace = false)
		{
			TextBox t = new TextBox { Text = text, Height = ControlHeight, VerticalContentAlignment = VerticalAlignment.Center,
				Padding = new Thickness(4, 0, 4, 0) };
			// Monospace is for values whose characters must line up or be read one by one.
			if (monospace) t.FontFamily = new FontFamily("Consolas");
			return t;
		}

		/// <summary>
		/// Lays a hint over the box while it is empty; the hint is not part of the box's text.
		/// </summary>
		public static Grid WithPlaceholder(TextBox box, string hint)
		{
			// The box is added first and the hint second, so the hint draws on top of the box.
			Grid g = new Grid { Children = { box } };
			// The hint ignores hits so clicks reach the box below. It copies the box's font at
			// call time, so a font set on the box later is not followed.
			TextBlock t = new TextBlock
			{
				Text = hint, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8, 0, 0, 0), FontFamily = box.FontFamily,
				Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed
			};
			Skin(t, TextBlock.ForegroundProperty, Theme.TextMuted);
			// Visibility is set from the text the box already holds and recomputed on every text
			// change: the hint shows when the text is empty or null and hides as soon as one
			// character is typed.
			box.TextChanged += (s, e) => t.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
			g.Children.Add(t);
			return g;
		}

		/// <summary>
		/// Link-styled text: accent colored, underlined while the cursor is over it.
		/// </summary>
		public static TextBlock Link(string text, Action click)
		{
			TextBlock t = new TextBlock { Text = text, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
			Skin(t, TextBlock.ForegroundProperty, Theme.AccentText);
			t.MouseEnter += (s, e) => t.TextDecorations = TextDecorations.Underline;
			t.MouseLeave += (s, e) => t.TextDecorations = null;
			// The action runs on the left button's release. click must not be null, or the handler
			// throws at the click.
			t.MouseLeftButtonUp += (s, e) => click();
			return t;
		}
		/// <summary>
		/// When source is null, the binding resolves against the element's DataContext.
		/// </summary>
		public static Binding TwoWay(string path, object source = null)
		{
			// PropertyChanged pushes every keystroke or toggle to the model at once, instead of
			// waiting for focus to leave.
			Binding b = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
			if (source != null) b.Source = source;
			return b;
		}

		/// <summary>
		/// Creates a read-mostly table: one row selected at a time, no added or deleted rows, no
		/// row headers, and no grid lines. Rows are told apart by the alternate row color and a
		/// bottom border.
		/// </summary>
		public static DataGrid Grid()
		{
			// The left header style is cached per thread like the others. The row and cell styles
			// are parsed again for each grid, so grids do not share them.
			DataGrid g = new DataGrid
			{
				AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
				CanUserResizeRows = false, CanUserReorderColumns = false,
				HeadersVisibility = DataGridHeadersVisibility.Column,
				GridLinesVisibility = DataGridGridLinesVisibility.None,
				SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
				RowHeight = 34, BorderThickness = new Thickness(1),
				Background = Brushes.Transparent, RowBackground = Brushes.Transparent,
				ColumnHeaderStyle = leftHeader ?? (leftHeader = Xaml<Style>(HeaderXaml.Replace("{0}", "6,6").Replace("{1}", "Left"))),
				RowStyle = Xaml<Style>(
					"<Style TargetType='DataGridRow'>" +
					"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='DataGridRow'>" +
					// The hover and selection overlays sit inside the row, above its background and
					// below the cells.
					"<Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{DynamicResource RkBorder}' BorderThickness='0,0,0,1'>" +
					"<Grid><Border x:Name='overlay' Background='{DynamicResource RkAccent}' Opacity='0'/>" +
					"<Border x:Name='bar' Background='{DynamicResource RkAccent}' Width='3' HorizontalAlignment='Left' Visibility='Collapsed'/>" +
					"<DataGridCellsPresenter/></Grid></Border>" +
					"<ControlTemplate.Triggers>" +
					"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='overlay' Property='Opacity' Value='0.08'/></Trigger>" +
					"<Trigger Property='IsSelected' Value='True'><Setter TargetName='overlay' Property='Opacity' Value='0.16'/><Setter TargetName='bar' Property='Visibility' Value='Visible'/></Trigger>" +
					"</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>"),
				// Cells draw no background or border of their own, so the row's overlays show through.
				CellStyle = Xaml<Style>(
					"<Style TargetType='DataGridCell'>" +
					"<Setter Property='Foreground' Value='{DynamicResource RkText}'/>" +
					"<Setter Property='BorderThickness' Value='0'/>" +
					"<Setter Property='Padding' Value='6,0'/>" +
					"<Setter Property='FocusVisualStyle' Value='{x:Null}'/>" +
					"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='DataGridCell'>" +
					"<Border Background='Transparent' Padding='{TemplateBinding Padding}'><ContentPresenter VerticalAlignment='Center'/></Border>" +
					"</ControlTemplate></Setter.Value></Setter></Style>")
			};
			// The alternate row color is a theme resource as well, so the stripes follow a theme
			// change too.
			Skin(g, DataGrid.AlternatingRowBackgroundProperty, Theme.AltRow);
			Skin(g, Control.BorderBrushProperty, Theme.Border);
			Skin(g, Control.ForegroundProperty, Theme.Text);
			// Buttons and checkboxes inside cell templates have no style of their own, so they
			// pick up these implicit styles from the grid's resources.
			UseCellStyles(g);
			// The space right of the last column header has no background of its own, so a
			// corner piece in the header color fills it once the grid is loaded.
			g.Loaded += (s, e) => FillHeaderCorner(g);
			return g;
		}

		/// <summary>
		/// Places a header-colored Border in the columns of the grid's template host that lie to
		/// the right of the column-header presenter. It does nothing when the presenter, a Grid
		/// host or such spare columns are missing.
		/// </summary>
		static void FillHeaderCorner(DataGrid g)
		{
			DataGridColumnHeadersPresenter presenter = FindChild<DataGridColumnHeadersPresenter>(g);
			// The headers presenter's parent is taken as the host, and it must be a Grid for the
			// corner to be laid into its rows and columns.
			Grid host = presenter == null ? null : VisualTreeHelper.GetParent(presenter) as Grid;
			// The Tag marks an existing corner. Loaded can fire again when the grid re-enters the
			// tree, and without this check each such time would add another corner.
			if (host == null || host.Children.OfType<FrameworkElement>().Any(c => Equals(c.Tag, "rkHeaderCorner"))) return;
			// first is the column right after the presenter's span. For a presenter at column 1
			// spanning 1 in a 3-column host, the corner takes column 2 with a span of 1.
			int first = System.Windows.Controls.Grid.GetColumn(presenter) + System.Windows.Controls.Grid.GetColumnSpan(presenter);
			if (first >= host.ColumnDefinitions.Count) return;
			Border fill = new Border();
			Skin(fill, Border.BackgroundProperty, Theme.Surface);
			// The left and bottom edges continue the header's own borders; the negative margin
			// lays the left edge over the last header's right one.
			Border corner = new Border { Tag = "rkHeaderCorner", Child = fill, IsHitTestVisible = false,
				BorderThickness = new Thickness(1, 0, 0, 1), Margin = new Thickness(-1, 0, 0, 0) };
			Skin(corner, Border.BackgroundProperty, Theme.Surface);
			Skin(corner, Border.BorderBrushProperty, Theme.Border);
			// The corner is inserted first among the host's children, but ZIndex 1 still draws it
			// above children left at 0. It ignores hits, so it never takes clicks from the header
			// row.
			Panel.SetZIndex(corner, 1);
			System.Windows.Controls.Grid.SetRow(corner, System.Windows.Controls.Grid.GetRow(presenter));
			System.Windows.Controls.Grid.SetColumn(corner, first);
			System.Windows.Controls.Grid.SetColumnSpan(corner, host.ColumnDefinitions.Count - first);
			host.Children.Insert(0, corner);
		}

		/// <summary>
		/// Depth-first search of parent's visual descendants for the first T. parent itself is not
		/// tested, and null is returned if nothing matches.
		/// </summary>
		static T FindChild<T>(DependencyObject parent) where T : DependencyObject
		{
			for (int i = 0, n = VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
			{
				DependencyObject c = VisualTreeHelper.GetChild(parent, i);
				// A direct child that is a T wins before its own subtree is searched.
				T hit = c as T ?? FindChild<T>(c);
				if (hit != null) return hit;
			}
			return null;
		}

		/// <summary>An on/off column drawn as a colored status dot, with an optional warning color and tooltip.</summary>
		public static DataGridTemplateColumn LedColumn(string header, string path, string tooltip,
			string warnPath = null, string warnTooltip = null, string warnColor = Theme.Caution)
		{
			// The warning look: the dot and its glow take the warning color.
			string warn = warnPath == null ? "" :
				"<DataTrigger Binding='{Binding " + warnPath + "}' Value='True'>" +
				"<Setter TargetName='led' Property='Fill' Value='{DynamicResource " + warnColor + "}'/>" +
				"<Setter TargetName='led' Property='Stroke' Value='{DynamicResource " + warnColor + "}'/>" +
				"<Setter TargetName='glow' Property='Fill' Value='{DynamicResource " + warnColor + "}'/>" +
				"</DataTrigger>";
			// The tooltip is set by a Style setter, not as a local value, because a local value
			// would outrank this trigger and the warning tooltip would never show. warnTooltip and
			// tooltip are placed inside single-quoted XAML attributes, so they must not contain an
			// apostrophe.
			string warnTip = warnPath == null ? "" :
				"<Style.Triggers><DataTrigger Binding='{Binding " + warnPath + "}' Value='True'>" +
				"<Setter Property='ToolTip' Value='" + warnTooltip + "'/></DataTrigger></Style.Triggers>";
				// The warning trigger comes after the checked trigger, so a row that is both on
				// and warned shows the warning color. The glow stays hidden unless the row is on.
				// Width is 46 and the column sorts on path.
				return Centered(TemplateColumn(header,
				"<DataTemplate>" +
				// HorizontalAlignment lives on the button itself, so the dot is centered in its cell.
				"<ToggleButton IsChecked='{Binding " + path + ", Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' Cursor='Hand' HorizontalAlignment='Center' Focusable='False'>" +
				"<ToggleButton.Style><Style TargetType='ToggleButton'><Setter Property='ToolTip' Value='" + tooltip + "'/>" + warnTip + "</Style></ToggleButton.Style>" +
				"<ToggleButton.Template><ControlTemplate TargetType='ToggleButton'>" +
				"<Grid Background='Transparent' Width='26' Height='26'>" +
				"<Ellipse x:Name='glow' Width='22' Height='22' Fill='{DynamicResource RkPositive}' Opacity='0'/>" +
				"<Ellipse x:Name='led' Width='14' Height='14' Fill='Transparent' Stroke='{DynamicResource RkControlBorder}' StrokeThickness='1.5'/></Grid>" +
				"<ControlTemplate.Triggers>" +
				"<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='led' Property='Stroke' Value='{DynamicResource RkPositive}'/></Trigger>" +
				"<Trigger Property='IsChecked' Value='True'>" +
				"<Setter TargetName='led' Property='Fill' Value='{DynamicResource RkPositive}'/>" +
				"<Setter TargetName='led' Property='Stroke' Value='{DynamicResource RkPositive}'/>" +
				"<Setter TargetName='glow' Property='Opacity' Value='0.25'/></Trigger>" +
				warn +
				"</ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton></DataTemplate>", 46, path));
		}

		/// <summary>
		/// The CheckBox in the template has no style of its own. It gets CheckBoxStyle from the
		/// resources Grid adds. The tooltip goes inside a single-quoted attribute, so it must
		/// contain no apostrophe. The column sorts on path.
		/// </summary>
		public static DataGridTemplateColumn CheckColumn(string header, string path, string tooltip, double width)
		{ return Centered(TemplateColumn(header,
			"<DataTemplate><CheckBox IsChecked='{Binding " + path + ", Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' " +
			"ToolTip='" + tooltip + "' HorizontalAlignment='Center' VerticalAlignment='Center'/></DataTemplate>", width, path)); }

		/// <summary>Centers the column's header: for columns that hold only a centered control.</summary>
		public static DataGridTemplateColumn Centered(DataGridTemplateColumn c)
		{
			// The header XAML is filled with Replace rather than string.Format, because its markup
			// extensions also use braces and Format would reject them. Centered headers use a
			// padding of 4,6 rather than the left-aligned 6,6.
			c.HeaderStyle = centeredHeader ?? (centeredHeader = Xaml<Style>(HeaderXaml.Replace("{0}", "4,6").Replace("{1}", "Center")));
			return c;
		}

		/// <summary>A template column of fixed minimum width, sorted by sortPath.</summary>
		public static DataGridTemplateColumn TemplateColumn(string header, string template, double width, string sortPath = null)
		{ return new DataGridTemplateColumn { Header = header, CellTemplate = Xaml<DataTemplate>(template), Width = width, MinWidth = width, SortMemberPath = sortPath }; }

		/// <summary>
		/// Sorting by a click on a header: columns named in yesFirst start descending (yes
		/// first), the others ascending, and the tie-breaker orders equal rows. The arrow shows
		/// on the clicked header only.
		/// </summary>
		public static void Sortable(DataGrid g, string tieBreaker, params string[] yesFirst)
		{
			// Turning sorting on here lets the user click headers. Clicks only sort columns that
			// have a SortMemberPath.
			g.CanUserSortColumns = true;
			g.Sorting += (s, e) =>
			{
				// Marking the event handled stops the grid's built-in sort, so only the sort
				// descriptions below are applied.
				e.Handled = true;
				DataGridColumn column = e.Column;
				string path = column.SortMemberPath;
				if (string.IsNullOrEmpty(path)) return;
				// Trace for a column in yesFirst: the first click goes from no direction to
				// Descending, the next to Ascending, then Descending again. Any other column
				// starts at Ascending.
				System.ComponentModel.ListSortDirection first = Array.Exists(yesFirst, c => c == path) ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
				// A second click on the same column flips the direction.
				System.ComponentModel.ListSortDirection dir = column.SortDirection == first ? (first == System.ComponentModel.ListSortDirection.Descending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending) : first;
				// Clearing the other columns' direction keeps the header arrow on the clicked
				// column only, and makes that column start from its first direction the next time
				// it is clicked.
				foreach (DataGridColumn c in g.Columns) if (!ReferenceEquals(c, column)) c.SortDirection = null;
				// DeferRefresh applies the clear and both adds with one refresh of the view,
				// instead of re-sorting after each step.
				using (g.Items.DeferRefresh())
				{
					g.Items.SortDescriptions.Clear();
					g.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(path, dir));
					// Rows equal on the chosen key are ordered by tieBreaker, ascending, so their
					// order stays stable. tieBreaker must be a property path on the items.
					if (path != tieBreaker) g.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(tieBreaker, System.ComponentModel.ListSortDirection.Ascending));
				}
				// Set last, after the view is sorted. The header template's trigger reads this
				// value to draw the ▲ or ▼ arrow.
				column.SortDirection = dir;
			};
		}

		/// <summary>
		/// The in-cell editor is 24 high inside the 34-high rows. It is transparent until the
		/// cursor is over it, and takes the input background and accent border while it has
		/// keyboard focus.
		/// </summary>
		static Style EditBoxStyle
		{ get { return editBox ?? (editBox = Xaml<Style>(
			"<Style TargetType='TextBox'>" +
			"<Setter Property='Foreground' Value='{DynamicResource RkText}'/>" +
			"<Setter Property='CaretBrush' Value='{DynamicResource RkText}'/>" +
			"<Setter Property='Background' Value='Transparent'/>" +
			// No box is drawn around every cell; the border shows on hover and focus only.
			"<Setter Property='BorderBrush' Value='Transparent'/>" +
			"<Setter Property='BorderThickness' Value='1'/>" +
			"<Setter Property='Padding' Value='3,0'/>" +
			"<Setter Property='Height' Value='24'/>" +
			"<Setter Property='VerticalContentAlignment' Value='Center'/>" +
			"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>" +
			"<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='3'>" +
			"<ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/></Border></ControlTemplate></Setter.Value></Setter>" +
			"<Style.Triggers>" +
			// Same gray as the CheckBox control's outline: RkBorder nearly vanished on the lighter
			// alternate rows.
			"<Trigger Property='IsMouseOver' Value='True'><Setter Property='BorderBrush' Value='{DynamicResource RkControlBorder}'/></Trigger>" +
			"<Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='BorderBrush' Value='{DynamicResource RkAccent}'/>" +
			"<Setter Property='Background' Value='{DynamicResource BackgroundTextInput}'/></Trigger>" +
			"</Style.Triggers>" +
			"</Style>")); } }

		/// <summary>
		/// An editable price column: shown with two decimals, typed with a period or a comma
		/// as the decimal separator.
		/// </summary>
		public static DataGridTemplateColumn NumberColumn(string header, string path, string tooltip, double width)
		{ return EditColumn(header, path, tooltip, width, new DecimalText()); }

		/// <summary>An editable text column, bound without a converter.</summary>
		public static DataGridTemplateColumn EditTextColumn(string header, string path, string tooltip, double width)
		{ return EditColumn(header, path, tooltip, width, null); }

		/// <summary>A column of text boxes edited in place: a click edits, Enter or focus loss commits, Esc reverts.</summary>
		static DataGridTemplateColumn EditColumn(string header, string path, string tooltip, double width, IValueConverter converter)
		{
			// The template is built with a factory instead of parsed XAML so that code handlers
			// can be attached. Every TextBox the column generates gets each handler added below.
			FrameworkElementFactory box = new FrameworkElementFactory(typeof(TextBox));
			// Explicit means typing never reaches the model. Only CommitEdit pushes the text, on
			// Enter or when focus leaves. converter may be null, as EditTextColumn passes.
			box.SetBinding(System.Windows.Controls.TextBox.TextProperty, new Binding(path)
			{
				Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit,
				Converter = converter
			});
			box.SetValue(FrameworkElement.StyleProperty, EditBoxStyle);
			box.SetValue(FrameworkElement.ToolTipProperty, tooltip);
			// A plain cell takes no keyboard focus, so without this a single click on a value box
			// only picked the row: the edit had to start with clicking the row first and then the box.
			box.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) =>
			{
				TextBox t = (TextBox)s;
				if (t.IsKeyboardFocusWithin) return;                         // A double click's second press must place the caret, not select again.
				t.Focus(); e.Handled = true;
			}));
			// Selecting everything on focus lets a new value replace the old one without clearing
			// it first.
			box.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) => ((TextBox)s).SelectAll()));
			// Focus leaving by any route commits, including a click elsewhere or Tab.
			box.AddHandler(UIElement.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) => CommitEdit((TextBox)s)));
			box.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((s, e) =>
			{
				TextBox t = (TextBox)s;
				// Escape reloads the model's value over what was typed.
				if (e.Key == Key.Escape) BindingOperations.GetBindingExpression(t, System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();     // Revert to the model's value.
				else if (e.Key == Key.Return) CommitEdit(t);
				else return;
				// Both keys then drop focus. This fires the focus-loss commit once more, which
				// writes back the value just shown. Other keys return early and reach the box
				// normally.
				e.Handled = true; Keyboard.ClearFocus();
			}));
			// The column sorts on the same path it edits, and never narrows below width.
			return new DataGridTemplateColumn
			{
				Header = header, CellTemplate = new DataTemplate { VisualTree = box },
				Width = width, MinWidth = width, SortMemberPath = path
			};
		}

		/// <summary>
		/// Pushes the box's text to the model and then reads it back. With DecimalText, "2.5"
		/// becomes 2.5 in the model and shows as "2,50". Text the converter rejects leaves the
		/// model as it was, and the read-back restores the model's value over the bad text.
		/// </summary>
		static void CommitEdit(TextBox t)
		{
			BindingExpression b = BindingOperations.GetBindingExpression(t, System.Windows.Controls.TextBox.TextProperty);
			if (b == null) return;
			// When the converter returns UnsetValue, the source is not updated, so the model keeps
			// its value.
			b.UpdateSource();
			// Re-reads the model's value, so what the cell shows afterwards is always the canonical
			// form of what the model holds.
			b.UpdateTarget();
		}

		/// <summary>
		/// Read-only by default. format is passed to the binding's StringFormat, so it applies to
		/// display only.
		/// </summary>
		public static DataGridTextColumn TextColumn(string header, string path, double width, string format = null, bool readOnly = true)
		{
			// TwoWay is used only when the column is editable, since writing back through a
			// read-only binding has no use.
			Binding b = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, StringFormat = format };
			return new DataGridTextColumn { Header = header, Binding = b, Width = width, MinWidth = width, IsReadOnly = readOnly };
		}

		/// <summary>
		/// Puts implicit styles into e's resources, so plain Buttons and CheckBoxes inside e are
		/// themed. Cell templates can reach the icon-button style by the key "RkDangerButton".
		/// </summary>
		static void UseCellStyles(FrameworkElement e)
		{
			e.Resources[typeof(Button)] = FlatButtonStyle;
			e.Resources[typeof(CheckBox)] = CheckBoxStyle;
			e.Resources["RkDangerButton"] = DangerIconButtonStyle;
		}

		/// <summary>The table's price format: '2,50' out, '2.50' or '2,50' in; only positive values are taken.</summary>
		sealed class DecimalText : IValueConverter
		{
			/// <summary>
			/// Uses the pt-BR culture, where the decimal separator is a comma, for both directions,
			/// whatever culture the host runs.
			/// </summary>
			static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// Only a double is formatted: 3 shows as "3,00". Any other value, including null,
				// shows as empty text.
				return value is double d ? d.ToString("0.00", Br) : "";
			}
			/// <summary>
			/// Accepts a positive number typed with either separator. "2.5" and "2,5" both give
			/// 2.5. A sign or thousands separators fail: "-3" fails, and "1,234.5" becomes
			/// "1,234,5", which has two separators and fails too. Zero is refused, and so is any
			/// value that is not a string.
			/// </summary>
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// The period is turned into a comma before parsing because only the comma counts
				// as a decimal point in pt-BR. UnsetValue tells the binding not to update the
				// model.
				double d;
				// A bad value leaves the model where it stands.
				return double.TryParse(((value as string) ?? "").Trim().Replace('.', ','),
					System.Globalization.NumberStyles.AllowDecimalPoint, Br, out d) && d > 0 ? d : DependencyProperty.UnsetValue;
			}
		}
	}
}
