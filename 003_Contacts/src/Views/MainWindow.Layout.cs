/*
 * Builds the main window's whole visual tree in code. InitializeComponent creates one name scope,
 * adds the window's style rules, then stacks a header, a three-pane body and a status bar in a
 * three-row grid. Each builder registers the controls it names into that shared scope through
 * Named. The scope is attached to the window and completed only after every builder has returned.
 * Nearly every value is either a binding against the window's data context or a dynamic resource
 * key. A single bound "compact" class on the root grid turns on every rule built with Compact,
 * which switches the same tree between its wide and narrow sizes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Contacts.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Contacts.Views;

public partial class MainWindow : Window {
	/// <summary>
	/// Geometry for the group glyph, used by both the New Group button in the nav pane and the New
	/// Group from Selection button in the card pane, so the two always match.
	/// </summary>
	const string GroupIconData = "M8,5 A3.2,3.2 0 1 1 7.99,5 Z M2.5,19 C2.5,16.2 5,14 8,14 C9.6,14 11,14.6 12,15.6 M15,5.2 A3,3 0 0 1 15,11.2 M19,13.5 L19,20.5 M15.5,17 L22.5,17";
	/// <summary>
	/// Shared by the Add Account button and the round add-contact button in the list title bar.
	/// </summary>
	const string PlusIconData = "M12,5 L12,19 M5,12 L19,12";

	/// <summary>
	/// Named registers controls into nameScope as each builder runs, so the scope is set on the
	/// window and completed only after all three builders return. The root rows give the header 48
	/// px, the body the remaining space and the status bar its content height. The root's "compact"
	/// class follows IsCompact, and every Compact(...) selector looks for that class.
	/// </summary>
	void InitializeComponent() {
		var nameScope = new NameScope();
		base.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Contacts/Assets/contacts.ico")));
		this.Title = "Norridor Contacts";
		BindResource(this, BackgroundProperty, "AppBackground");
		this.Width = 1180;
		this.Height = 780;
		this.MinWidth = 340;
		this.MinHeight = 480;
		this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		DragDrop.SetAllowDrop(this, true);
		this.AddStyles();

		var root = new Grid {
			RowDefinitions = new RowDefinitions("48,*,Auto"),
		};
		root.BindClass("compact", new Binding("IsCompact"), null);
		root.Children.Add(this.BuildHeader(nameScope));
		root.Children.Add(this.BuildBody(nameScope));
		root.Children.Add(this.BuildStatusBar());
		this.Content = root;

		NameScope.SetNameScope(this, nameScope);
		nameScope.Complete();
	}

	/// <summary>
	/// When two matching rules set the same property, the rule added later wins. Each compact rule
	/// therefore comes after the general rule it overrides; moving one earlier would let the wide
	/// value stick in compact mode.
	/// </summary>
	void AddStyles() {
		// 236 px in the wide layout. The compact rule below sets NaN, which Avalonia treats as no
		// explicit width, so the pane then sizes to its content within the Auto body column.
		this.Styles.Add(Rule(
			x => x.OfType<Border>().Class("navPane"),
			new Setter(Layoutable.WidthProperty, 236d)));
		// With x null, Compact(x).OfType<Border>().Class("navPane") becomes the selector
		// "Grid.compact Border.navPane". It matches the pane only while the root grid carries the
		// compact class.
		this.Styles.Add(Rule(
			x => Compact(x).OfType<Border>().Class("navPane"),
			new Setter(Layoutable.WidthProperty, double.NaN),
			new Setter(Decorator.PaddingProperty, new Thickness(10, 10, 10, 10))));
		// Row heights grow in compact mode: sourceRow from 32 to 46 and, below, contactRow from 40
		// to 52.
		this.Styles.Add(Rule(
			x => x.OfType<Grid>().Class("sourceRow"),
			new Setter(Layoutable.HeightProperty, 32d)));
		this.Styles.Add(Rule(
			x => Compact(x).OfType<Grid>().Class("sourceRow"),
			new Setter(Layoutable.HeightProperty, 46d)));
		this.Styles.Add(Rule(
			x => x.OfType<Grid>().Class("contactRow"),
			new Setter(Layoutable.HeightProperty, 40d)));
		this.Styles.Add(Rule(
			x => Compact(x).OfType<Grid>().Class("contactRow"),
			new Setter(Layoutable.HeightProperty, 52d)));
		// Descendant matches a TextBlock with class "name" at any depth inside a contactRow grid,
		// not only a direct child.
		this.Styles.Add(Rule(
			x => Compact(x).OfType<Grid>().Class("contactRow").Descendant().OfType<TextBlock>().Class("name"),
			new Setter(TextBlock.FontSizeProperty, 15d)));
		// The card view and card edit panels get tighter margins in compact mode, for example 32
		// to 16 on the left and right of cardView.
		this.Styles.Add(Rule(
			x => x.OfType<StackPanel>().Class("cardView"),
			new Setter(Layoutable.MarginProperty, new Thickness(32, 26, 32, 20))));
		this.Styles.Add(Rule(
			x => Compact(x).OfType<StackPanel>().Class("cardView"),
			new Setter(Layoutable.MarginProperty, new Thickness(16, 18, 16, 16))));
		this.Styles.Add(Rule(
			x => x.OfType<StackPanel>().Class("cardEdit"),
			new Setter(Layoutable.MarginProperty, new Thickness(24, 20, 28, 20))));
		this.Styles.Add(Rule(
			x => Compact(x).OfType<StackPanel>().Class("cardEdit"),
			new Setter(Layoutable.MarginProperty, new Thickness(10, 14, 12, 14))));
		// Command buttons get a 40 px minimum height only in compact mode; the wide layout keeps
		// the theme's height.
		this.Styles.Add(Rule(
			x => Compact(x).OfType<Button>().Class("command"),
			new Setter(Layoutable.MinHeightProperty, 40d)));
		// The search box's side margins drop from 24 to 6 in compact mode.
		this.Styles.Add(Rule(
			x => x.OfType<TextBox>().Class("search"),
			new Setter(Layoutable.MarginProperty, new Thickness(24, 0, 24, 0))));
		this.Styles.Add(Rule(
			x => Compact(x).OfType<TextBox>().Class("search"),
			new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0))));
		// A second rule for the same search selector. It sets no Margin, so coming later does not
		// undo the compact margin from the rule before it.
		this.Styles.Add(Rule(
			x => x.OfType<TextBox>().Class("search"),
			new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HeaderSearchBackground")),
			new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
			new Setter(Layoutable.MinHeightProperty, 32d),
			new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)));
		// The binding in this setter resolves against each ListBoxItem's data context, which is
		// that item's object. An item whose IsSelectable is false is disabled, so it cannot be
		// clicked or selected.
		this.Styles.Add(Rule(
			x => x.OfType<ListBox>().Class("sources").Descendant().OfType<ListBoxItem>(),
			new Setter(InputElement.IsEnabledProperty, new Binding("IsSelectable"))));
		// Template() reaches into the item's control template. Clearing the presenter's background
		// on disabled items keeps the theme from drawing a fill behind them.
		this.Styles.Add(Rule(
			x => x.OfType<ListBox>().Class("sources").Descendant().OfType<ListBoxItem>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
			new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
		// While an item carries the dropTarget class, it gets the NavSelected background, the same
		// key used for the selected look.
		this.Styles.Add(Rule(
			x => x.OfType<ListBox>().Class("sources").Descendant().OfType<ListBoxItem>().Class("dropTarget").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
			new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("NavSelected"))));
		// Rows whose IsItem is false are disabled and so cannot join the multiple selection. A
		// zero MinHeight leaves the row height to the contactRow grid (40, or 52 in compact mode).
		this.Styles.Add(Rule(
			x => x.OfType<ListBox>().Class("contacts").Descendant().OfType<ListBoxItem>(),
			new Setter(InputElement.IsEnabledProperty, new Binding("IsItem")),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
			new Setter(Layoutable.MinHeightProperty, 0d),
			new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0))));
		// Disabled contact rows draw no background, as with the sources list.
		this.Styles.Add(Rule(
			x => x.OfType<ListBox>().Class("contacts").Descendant().OfType<ListBoxItem>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
			new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)));
		// Only the name text of a selected row switches to NavSelectedForeground; other text in
		// the row keeps its color.
		this.Styles.Add(Rule(
			x => x.OfType<ListBox>().Class("contacts").Descendant().OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>().Class("name"),
			new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("NavSelectedForeground"))));
		// A thin separator: a 1 px tall border filled with PaneStroke, with 12 px of space above
		// and below.
		this.Styles.Add(Rule(
			x => x.OfType<Border>().Class("hairline"),
			new Setter(Layoutable.HeightProperty, 1d),
			new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PaneStroke")),
			new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 12))));
		// Field labels are right-aligned both as an element and as text, and trimmed with an
		// ellipsis, so long labels end flush against the value 14 px to their right.
		this.Styles.Add(Rule(
			x => x.OfType<TextBlock>().Class("cardLabel"),
			new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FieldLabelForeground")),
			new Setter(TextBlock.FontSizeProperty, 12.5),
			new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
			new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
			new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 14, 0)),
			new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis)));
		// Strips the button chrome so a link button shows only LinkForeground text with a hand
		// cursor.
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("link"),
			new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
			new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
			new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("LinkForeground")),
			new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
			new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)));
		// The theme restyles the template's presenter on hover. This rule re-asserts a transparent
		// background and the link color there, so hovering only adds the underline from the next
		// rule.
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("link").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
			new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
			new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("LinkForeground"))));
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("link").Class(":pointerover").Descendant().OfType<TextBlock>(),
			new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline)));
		// Remove buttons are transparent and vertically centered. Their icon is a 16 px Path with
		// class "icon", stroked with RemoveBrush.
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("remove"),
			new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(2)),
			new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
			new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("remove").Descendant().OfType<Path>().Class("icon"),
			new Setter(Shape.StrokeProperty, new DynamicResourceExtension("RemoveBrush")),
			new Setter(Layoutable.WidthProperty, 16d),
			new Setter(Layoutable.HeightProperty, 16d)));
		// Add-field buttons use SubtleForeground text and an AddBrush-stroked 16 px icon.
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("addField"),
			new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 4, 2, 4)),
			new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 6)),
			new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SubtleForeground"))));
		this.Styles.Add(Rule(
			x => x.OfType<Button>().Class("addField").Descendant().OfType<Path>().Class("icon"),
			new Setter(Shape.StrokeProperty, new DynamicResourceExtension("AddBrush")),
			new Setter(Layoutable.WidthProperty, 16d),
			new Setter(Layoutable.HeightProperty, 16d)));
		// Label combo boxes are 112 px wide with the border removed, and 96 px in compact mode
		// through the later rule.
		this.Styles.Add(Rule(
			x => x.OfType<ComboBox>().Class("label"),
			new Setter(Layoutable.WidthProperty, 112d),
			new Setter(Layoutable.MinWidthProperty, 112d),
			new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
			new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
			new Setter(TemplatedControl.FontSizeProperty, 12.5),
			new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("FieldLabelForeground")),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)),
			new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
		// Edit boxes have a 30 px minimum height, raised to 40 in compact mode.
		this.Styles.Add(Rule(
			x => x.OfType<TextBox>().Class("edit"),
			new Setter(Layoutable.MinHeightProperty, 30d),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 5, 8, 5)),
			new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2))));
		// The compact sizes come after the general label and edit rules, so that they win.
		this.Styles.Add(Rule(
			x => Compact(x).OfType<ComboBox>().Class("label"),
			new Setter(Layoutable.WidthProperty, 96d),
			new Setter(Layoutable.MinWidthProperty, 96d)));
		this.Styles.Add(Rule(
			x => Compact(x).OfType<TextBox>().Class("edit"),
			new Setter(Layoutable.MinHeightProperty, 40d)));
		// The 112 px width matches the wide label combo box, and the 28 px left padding indents
		// the caption inside that width.
		this.Styles.Add(Rule(
			x => x.OfType<TextBlock>().Class("editCaption"),
			new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FieldLabelForeground")),
			new Setter(TextBlock.FontSizeProperty, 12.5),
			new Setter(Layoutable.WidthProperty, 112d),
			new Setter(TextBlock.PaddingProperty, new Thickness(28, 0, 0, 0)),
			new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));
	}

	/// <summary>
	/// The header bar's grid columns are Auto, star and Auto. The left button group and the right
	/// button group size to their content, and the search box takes the remaining middle.
	/// </summary>
	Control BuildHeader(
		NameScope nameScope) {
		var header = new Border();
		Grid.SetRow(header, 0);
		BindResource(header, Border.BackgroundProperty, "HeaderBackground");

		var bar = new Grid {
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
			Margin = new Thickness(8, 0, 8, 0),
		};
		header.Child = bar;

		var left = new StackPanel {
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(left, 0);
		bar.Children.Add(left);

		var toggleNavButton = ClassedButton("header", Icon("M4,6.5 L20,6.5 M4,12 L20,12 M4,17.5 L20,17.5"));
		BindPath(toggleNavButton, Button.CommandProperty, "ToggleNavCommand");
		ToolTip.SetTip(toggleNavButton, "Show or hide groups");
		// The leading "!" in a binding path negates the bound boolean, so this button is visible
		// only when IsCompact is false.
		BindPath(toggleNavButton, IsVisibleProperty, "!IsCompact");
		AutomationProperties.SetName(toggleNavButton, "Show or hide groups");
		toggleNavButton.Margin = new Thickness(2, 0, 8, 0);
		left.Children.Add(toggleNavButton);

		// MaxWidth 150 with ellipsis trimming keeps a long BackLabel from pushing the search box
		// aside.
		var backTitle = new TextBlock {
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 14,
			MaxWidth = 150,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		BindPath(backTitle, TextBlock.TextProperty, "BackLabel");
		BindResource(backTitle, TextBlock.ForegroundProperty, "HeaderForeground");
		var backContent = new StackPanel {
			Orientation = Orientation.Horizontal,
			Spacing = 2,
		};
		backContent.Children.Add(Icon("M15,6 L9,12 L15,18"));
		backContent.Children.Add(backTitle);
		// Visible only when ShowsBack is true; its label text comes from BackLabel.
		var backButton = ClassedButton("header", backContent);
		BindPath(backButton, Button.CommandProperty, "BackCommand");
		BindPath(backButton, IsVisibleProperty, "ShowsBack");
		AutomationProperties.SetName(backButton, "Back");
		backButton.Padding = new Thickness(4, 6, 10, 6);
		left.Children.Add(backButton);

		var logo = new Image {
			Source = new Bitmap(AssetLoader.Open(new Uri("avares://Contacts/Assets/contacts.png"))),
			Width = 24,
			Height = 24,
			Margin = new Thickness(0, 0, 10, 0),
			VerticalAlignment = VerticalAlignment.Center,
		};
		BindPath(logo, IsVisibleProperty, "!IsCompact");
		// High-quality interpolation smooths the bitmap when it is scaled to 24 by 24.
		RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
		left.Children.Add(logo);

		var appTitle = new TextBlock {
			Text = "Contacts",
			FontSize = 15,
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
		};
		BindResource(appTitle, TextBlock.ForegroundProperty, "HeaderForeground");
		BindPath(appTitle, IsVisibleProperty, "!IsCompact");
		left.Children.Add(appTitle);

		// Registered as "SearchBox", so it can be looked up by name through the window's scope.
		var searchBox = Named(nameScope, new TextBox(), "SearchBox");
		Grid.SetColumn(searchBox, 1);
		searchBox.Classes.Add("search");
		BindPath(searchBox, TextBox.TextProperty, "SearchText");
		searchBox.MaxWidth = 520;
		BindPath(searchBox, IsVisibleProperty, "ShowsSearch");
		searchBox.HorizontalAlignment = HorizontalAlignment.Stretch;
		searchBox.VerticalAlignment = VerticalAlignment.Center;
		searchBox.PlaceholderText = "Search contacts";
		// Key presses in the search box go to OnSearchKeyDown in addition to the TextBox's own
		// handling.
		searchBox.KeyDown += this.OnSearchKeyDown;
		AutomationProperties.SetName(searchBox, "Search contacts");
		var searchIcon = Icon("M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20,20", "small");
		searchIcon.Margin = new Thickness(10, 0, 2, 0);
		searchIcon.Opacity = 0.7;
		// The icon and the clear button sit inside the text box's border through InnerLeftContent
		// and InnerRightContent, not as separate grid cells.
		searchBox.InnerLeftContent = searchIcon;
		var clearSearchButton = ClassedButton("command", Icon("M6,6 L18,18 M18,6 L6,18", "tiny"));
		clearSearchButton.Padding = new Thickness(6);
		clearSearchButton.Margin = new Thickness(0, 0, 2, 0);
		BindPath(clearSearchButton, Button.CommandProperty, "ClearSearchCommand");
		// The clear button appears only while IsSearching is true.
		BindPath(clearSearchButton, IsVisibleProperty, "IsSearching");
		ToolTip.SetTip(clearSearchButton, "Clear search");
		AutomationProperties.SetName(clearSearchButton, "Clear search");
		searchBox.InnerRightContent = clearSearchButton;
		bar.Children.Add(searchBox);

		var right = new StackPanel {
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 2,
		};
		Grid.SetColumn(right, 2);
		bar.Children.Add(right);

		// Registered under the name RefreshButton and bound to RefreshAccountsCommand; it is
		// hidden in compact mode.
		var refreshButton = Named(nameScope, ClassedButton("header", Icon("M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M18,2.8 L17.6,6.9 L13.5,6.5")), "RefreshButton");
		BindPath(refreshButton, Button.CommandProperty, "RefreshAccountsCommand");
		AutomationProperties.SetName(refreshButton, "Refresh contacts");
		BindPath(refreshButton, IsVisibleProperty, "!IsCompact");
		right.Children.Add(refreshButton);

		var settingsButton = ClassedButton("header", Icon("M4,7 L14,7 M18,7 L20,7 M4,17 L6,17 M10,17 L20,17 M14,5 L14,9 M18,5 L18,9 M6,15 L6,19 M10,15 L10,19 M4,12 L20,12"));
		BindPath(settingsButton, Button.CommandProperty, "OpenSettingsCommand");
		ToolTip.SetTip(settingsButton, "Settings");
		AutomationProperties.SetName(settingsButton, "Settings");
		BindPath(settingsButton, IsVisibleProperty, "!IsCompact");
		right.Children.Add(settingsButton);

		var aboutButton = ClassedButton("header", Icon("M12,3 A9,9 0 1 1 11.99,3 Z M12,11 L12,16.5 M12,7.6 L12,7.9"));
		// About uses a Click handler, not a bound command, so its behavior lives in OnAboutClick.
		aboutButton.Click += this.OnAboutClick;
		ToolTip.SetTip(aboutButton, "About Norridor Contacts");
		AutomationProperties.SetName(aboutButton, "About Norridor Contacts");
		BindPath(aboutButton, IsVisibleProperty, "!IsCompact");
		right.Children.Add(aboutButton);

		var moreIcon = Icon("M5.5,12 A1,1 0 1 1 5.49,12 Z M12,12 A1,1 0 1 1 11.99,12 Z M18.5,12 A1,1 0 1 1 18.49,12 Z");
		moreIcon.Width = 24;
		moreIcon.Height = 24;
		// With Stretch None, the path draws at its own 24-unit coordinates. The 20 px Viewbox then
		// scales the whole icon by 20/24, about 0.83, so the 2.2 stroke renders near 1.83 px.
		moreIcon.Stretch = Stretch.None;
		moreIcon.StrokeThickness = 2.2;
		var moreButton = Named(nameScope, ClassedButton("header", new Viewbox { Width = 20, Height = 20, Child = moreIcon }), "MoreButton");
		moreButton.Click += this.OnMoreClick;
		ToolTip.SetTip(moreButton, "More");
		AutomationProperties.SetName(moreButton, "More commands");
		// This button has no IsVisible binding. It is therefore the only right-hand header button
		// still shown in compact mode.
		right.Children.Add(moreButton);

		return header;
	}

	/// <summary>
	/// Body columns are Auto for the nav pane, a fixed 320 for the list and star for the card pane.
	/// Each pane picks its own column, and each pane's visibility is bound separately.
	/// </summary>
	Control BuildBody(
		NameScope nameScope) {
		var body = Named(nameScope, new Grid {
			ColumnDefinitions = new ColumnDefinitions("Auto,320,*"),
		}, "Body");
		Grid.SetRow(body, 1);
		body.Children.Add(this.BuildNavPane(nameScope));
		body.Children.Add(this.BuildListPane(nameScope));
		body.Children.Add(this.BuildCardPane(nameScope));
		return body;
	}

	/// <summary>
	/// DockPanel fills its last child with the remaining space. The top button and the bottom stack
	/// are added before the source list, so the list takes everything between them.
	/// </summary>
	Control BuildNavPane(
		NameScope nameScope) {
		var navPane = Named(nameScope, new Border {
			Padding = new Thickness(10, 12, 8, 12),
		}, "NavPane");
		Grid.SetColumn(navPane, 0);
		navPane.Classes.Add("navPane");
		BindPath(navPane, IsVisibleProperty, "ShowsNav");

		var dock = new DockPanel();
		navPane.Child = dock;

		var newContactButton = Named(nameScope, new Button {
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Left,
			Padding = new Thickness(12, 8, 12, 8),
			Margin = new Thickness(0, 0, 0, 12),
			Content = IconLabel(
				Icon("M10,4 A4,4 0 1 1 9.99,4 Z M3,20 C3,16.4 6.1,14 10,14 C11.4,14 12.7,14.3 13.8,14.9 M18,13.5 L18,20.5 M14.5,17 L21.5,17"),
				new TextBlock {
					Text = "New Contact",
					VerticalAlignment = VerticalAlignment.Center,
					FontWeight = FontWeight.SemiBold,
				},
				10),
		}, "NewContactButton");
		DockPanel.SetDock(newContactButton, Dock.Top);
		// Carries both the accent and primary classes, which styles outside this file can match.
		newContactButton.Classes.Add("accent");
		newContactButton.Classes.Add("primary");
		BindPath(newContactButton, Button.CommandProperty, "NewContactCommand");
		AutomationProperties.SetName(newContactButton, "New contact");
		dock.Children.Add(newContactButton);

		var bottom = new StackPanel {
			Margin = new Thickness(0, 8, 0, 0),
			Spacing = 2,
		};
		DockPanel.SetDock(bottom, Dock.Bottom);
		dock.Children.Add(bottom);

		var newGroupContent = IconLabel(
			Icon(GroupIconData),
			new TextBlock {
				Text = "New Group",
				VerticalAlignment = VerticalAlignment.Center,
			},
			12);
		newGroupContent.Margin = new Thickness(4, 0, 0, 0);
		// Registered as "NewGroupButton" and given the "command" class, which gets a 40 px minimum
		// height in compact mode.
		var newGroupButton = Named(nameScope, ClassedButton("command", newGroupContent), "NewGroupButton");
		BindPath(newGroupButton, Button.CommandProperty, "NewGroupCommand");
		newGroupButton.HorizontalAlignment = HorizontalAlignment.Stretch;
		newGroupButton.HorizontalContentAlignment = HorizontalAlignment.Left;
		AutomationProperties.SetName(newGroupButton, "New group");
		bottom.Children.Add(newGroupButton);

		var addAccountContent = IconLabel(
			Icon(PlusIconData),
			new TextBlock {
				Text = "Add Account",
				VerticalAlignment = VerticalAlignment.Center,
			},
			12);
		addAccountContent.Margin = new Thickness(4, 0, 0, 0);
		var addAccountButton = ClassedButton("command", addAccountContent);
		BindPath(addAccountButton, Button.CommandProperty, "AddAccountCommand");
		addAccountButton.HorizontalAlignment = HorizontalAlignment.Stretch;
		addAccountButton.HorizontalContentAlignment = HorizontalAlignment.Left;
		ToolTip.SetTip(addAccountButton, "Add an iCloud, Google, Microsoft 365, Exchange or CardDAV account");
		AutomationProperties.SetName(addAccountButton, "Add account");
		bottom.Children.Add(addAccountButton);

		var sourceList = Named(nameScope, new ListBox(), "SourceList");
		sourceList.Classes.Add("nav");
		// The "sources" class is what the item rules in AddStyles match, including the
		// IsSelectable and dropTarget rules.
		sourceList.Classes.Add("sources");
		BindPath(sourceList, ItemsControl.ItemsSourceProperty, "Sources");
		BindPath(sourceList, SelectingItemsControl.SelectedItemProperty, "SelectedSource");
		ScrollViewer.SetHorizontalScrollBarVisibility(sourceList, ScrollBarVisibility.Disabled);
		sourceList.ContextRequested += this.OnSourceContextRequested;
		// Drops are accepted both on the window and on this list. The ContextRequested handler
		// attached just above supplies the list's context menu.
		DragDrop.SetAllowDrop(sourceList, true);
		AutomationProperties.SetName(sourceList, "Groups");
		// The template matches only SourceItem objects. Its function ignores both arguments and
		// builds a fresh tree for each realized item, whose bindings then resolve against that
		// item.
		sourceList.ItemTemplate = new FuncDataTemplate<SourceItem>((_, _) => this.BuildSourceItemTemplate());
		dock.Children.Add(sourceList);

		return navPane;
	}

	Control BuildListPane(
		NameScope nameScope) {
		var listPane = Named(nameScope, new Border {
			Padding = new Thickness(0),
			ClipToBounds = true,
		}, "ListPane");
		Grid.SetColumn(listPane, 1);
		listPane.Classes.Add("pane");
		// The margin comes from ListMargin and visibility from ShowsList. This lets the view model
		// reshape and hide the pane without touching the grid.
		BindPath(listPane, MarginProperty, "ListMargin");
		BindPath(listPane, IsVisibleProperty, "ShowsList");

		var dock = new DockPanel();
		listPane.Child = dock;

		var titleBar = new Grid {
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Margin = new Thickness(18, 12, 10, 8),
		};
		DockPanel.SetDock(titleBar, Dock.Top);
		var listTitle = new TextBlock {
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center,
		};
		listTitle.Classes.Add("pageTitle");
		BindPath(listTitle, TextBlock.TextProperty, "ListTitle");
		titleBar.Children.Add(listTitle);
		var addContactButton = ClassedButton("round", Icon(PlusIconData, "small"));
		Grid.SetColumn(addContactButton, 1);
		BindPath(addContactButton, Button.CommandProperty, "NewContactCommand");
		ToolTip.SetTip(addContactButton, "New contact");
		AutomationProperties.SetName(addContactButton, "New contact");
		titleBar.Children.Add(addContactButton);
		// Title bar and footer are docked before the content panel is added, so the content panel,
		// as last child, fills the middle.
		dock.Children.Add(titleBar);

		var footer = new Border {
			BorderThickness = new Thickness(0, 1, 0, 0),
			Padding = new Thickness(14, 6, 14, 6),
		};
		DockPanel.SetDock(footer, Dock.Bottom);
		BindResource(footer, Border.BorderBrushProperty, "PaneStroke");
		var countText = new TextBlock {
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		countText.Classes.Add("muted");
		BindPath(countText, TextBlock.TextProperty, "ListSummary");
		footer.Child = countText;
		dock.Children.Add(footer);

		// A plain Panel overlays its children. The contact list and the empty-state text share one
		// area, and IsListEmpty decides whether the text shows over it.
		var content = new Panel();
		dock.Children.Add(content);

		var contactList = Named(nameScope, new ListBox(), "ContactList");
		contactList.Classes.Add("contacts");
		BindPath(contactList, ItemsControl.ItemsSourceProperty, "Rows");
		// Multiple selection, with no SelectedItem binding on this list.
		contactList.SelectionMode = SelectionMode.Multiple;
		contactList.Background = Brushes.Transparent;
		ScrollViewer.SetHorizontalScrollBarVisibility(contactList, ScrollBarVisibility.Disabled);
		contactList.ContextRequested += this.OnListContextRequested;
		contactList.KeyDown += this.OnListKeyDown;
		AutomationProperties.SetName(contactList, "Contacts");
		// As with the sources list, each ContactRow item gets its own tree from
		// BuildContactRowTemplate.
		contactList.ItemTemplate = new FuncDataTemplate<ContactRow>((_, _) => this.BuildContactRowTemplate());
		content.Children.Add(contactList);

		var emptyText = new TextBlock {
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 13,
		};
		emptyText.Classes.Add("muted");
		BindPath(emptyText, TextBlock.TextProperty, "EmptyListText");
		BindPath(emptyText, IsVisibleProperty, "IsListEmpty");
		content.Children.Add(emptyText);

		return listPane;
	}

	/// <summary>
	/// Three overlays share one Panel: the no-card placeholder, the multi-selection summary and the
	/// card host. Each overlay's visibility comes from its own flag (NothingSelected,
	/// IsMultipleSelection, HasCard).
	/// </summary>
	Control BuildCardPane(
		NameScope nameScope) {
		var cardPane = Named(nameScope, new Border {
			Padding = new Thickness(0),
			ClipToBounds = true,
		}, "CardPane");
		Grid.SetColumn(cardPane, 2);
		cardPane.Classes.Add("pane");
		BindPath(cardPane, MarginProperty, "CardMargin");
		BindPath(cardPane, IsVisibleProperty, "ShowsCardPane");

		var content = new Panel();
		cardPane.Child = content;

		var noCard = new StackPanel {
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 10,
		};
		BindPath(noCard, IsVisibleProperty, "NothingSelected");
		var noCardIcon = Icon("M12,3.5 A4,4 0 1 1 11.99,3.5 Z M4.5,20.5 C4.5,16.9 7.9,14 12,14 C16.1,14 19.5,16.9 19.5,20.5");
		noCardIcon.Width = 44;
		noCardIcon.Height = 44;
		noCardIcon.Opacity = 0.35;
		noCardIcon.HorizontalAlignment = HorizontalAlignment.Center;
		noCard.Children.Add(noCardIcon);
		var noCardText = new TextBlock {
			Text = "No Card Selected",
			FontSize = 14,
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		noCardText.Classes.Add("muted");
		noCard.Children.Add(noCardText);
		content.Children.Add(noCard);

		var multiple = new StackPanel {
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Spacing = 14,
		};
		BindPath(multiple, IsVisibleProperty, "IsMultipleSelection");
		var multipleIcon = Icon("M9,5 A3.5,3.5 0 1 1 8.99,5 Z M3,19.5 C3,16.5 5.7,14 9,14 C12.3,14 15,16.5 15,19.5 M16,5.2 A3.2,3.2 0 0 1 16,11.4 M17.5,14.2 C19.6,14.8 21,16.9 21,19.5");
		multipleIcon.Width = 48;
		multipleIcon.Height = 48;
		multipleIcon.Opacity = 0.45;
		multipleIcon.HorizontalAlignment = HorizontalAlignment.Center;
		multiple.Children.Add(multipleIcon);
		var selectionText = new TextBlock {
			FontSize = 17,
			FontWeight = FontWeight.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		BindPath(selectionText, TextBlock.TextProperty, "SelectionSummary");
		multiple.Children.Add(selectionText);

		// A WrapPanel moves action buttons to a new line when the pane is narrow, with 6 px
		// between items and between lines.
		var actions = new WrapPanel {
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(12, 0, 12, 0),
			ItemSpacing = 6,
			LineSpacing = 6,
		};
		multiple.Children.Add(actions);

		var newGroupFromSelectionButton = ClassedButton("command", IconLabel(
			Icon(GroupIconData, "small"),
			new TextBlock { Text = "New Group from Selection" },
			6));
		// New Group from Selection and Merge use Click handlers, while Export and Delete bind
		// commands.
		newGroupFromSelectionButton.Click += this.OnNewGroupFromSelection;
		actions.Children.Add(newGroupFromSelectionButton);

		var mergeButton = ClassedButton("command", IconLabel(
			Icon("M6,4 L6,9 C6,12 9,13 12,13 C15,13 18,12 18,9 L18,4 M12,13 L12,20 M9,17 L12,20 L15,17", "small"),
			new TextBlock { Text = "Merge Cards" },
			6));
		mergeButton.Click += this.OnMergeSelection;
		// The merge button is shown only when CanMergeSelection is true.
		BindPath(mergeButton, IsVisibleProperty, "CanMergeSelection");
		ToolTip.SetTip(mergeButton, "Make these cards one card, with all of their information");
		actions.Children.Add(mergeButton);

		var exportButton = ClassedButton("command", IconLabel(
			Icon("M12,15 L12,4 M7.5,8.5 L12,4 L16.5,8.5 M4,15 L4,19 C4,19.6 4.4,20 5,20 L19,20 C19.6,20 20,19.6 20,19 L20,15", "small"),
			new TextBlock { Text = "Export vCard…" },
			6));
		BindPath(exportButton, Button.CommandProperty, "ExportSelectedCommand");
		actions.Children.Add(exportButton);

		var deleteButton = ClassedButton("command", IconLabel(
			Icon("M5,7 L19,7 M10,7 L10,4.5 L14,4.5 L14,7 M7,7 L8,20 L16,20 L17,7 M10.5,10.5 L10.5,16.5 M13.5,10.5 L13.5,16.5", "small"),
			new TextBlock { Text = "Delete" },
			6));
		BindPath(deleteButton, Button.CommandProperty, "DeleteSelectedCommand");
		actions.Children.Add(deleteButton);

		content.Children.Add(multiple);

		var cardHost = new ContentControl();
		BindPath(cardHost, ContentControl.ContentProperty, "Card");
		BindPath(cardHost, IsVisibleProperty, "HasCard");
		// The return value is ignored because cardHost already holds the control; this call only
		// sets the name and registers it.
		Named(nameScope, cardHost, "CardHost");
		// The template matches only ContactCardViewModel content, so a Card of another type is not
		// rendered by BuildContactCardTemplate.
		cardHost.ContentTemplate = new FuncDataTemplate<ContactCardViewModel>((_, _) => this.BuildContactCardTemplate());
		content.Children.Add(cardHost);

		return cardPane;
	}

	/// <summary>
	/// The status bar's columns are Auto for the busy indicator, star for the status text and Auto
	/// for the update button.
	/// </summary>
	Control BuildStatusBar() {
		var statusBar = new Grid {
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
			Margin = new Thickness(14, 0, 14, 8),
			MinHeight = 24,
		};
		Grid.SetRow(statusBar, 2);

		var progress = new ProgressBar {
			IsIndeterminate = true,
			Width = 120,
			Margin = new Thickness(0, 0, 12, 0),
		};
		Grid.SetColumn(progress, 0);
		BindPath(progress, IsVisibleProperty, "IsBusy");
		progress.VerticalAlignment = VerticalAlignment.Center;
		statusBar.Children.Add(progress);

		var statusText = new TextBlock();
		Grid.SetColumn(statusText, 1);
		BindPath(statusText, TextBlock.TextProperty, "StatusText");
		statusText.Classes.Add("muted");
		// StatusIsError toggles an "error" class on the text while keeping the muted class.
		statusText.BindClass("error", new Binding("StatusIsError"), null);
		statusText.VerticalAlignment = VerticalAlignment.Center;
		statusText.TextTrimming = TextTrimming.CharacterEllipsis;
		// The tooltip repeats StatusText, so a message cut off by the ellipsis can still be read
		// in full.
		BindPath(statusText, ToolTip.TipProperty, "StatusText");
		statusBar.Children.Add(statusText);

		var statusActionButton = new Button();
		Grid.SetColumn(statusActionButton, 2);
		statusActionButton.Classes.Add("command");
		// These paths read through the Updates property of the data context; content, command,
		// visibility and tooltip all come from that one object.
		BindPath(statusActionButton, ContentControl.ContentProperty, "Updates.UpdateLabel");
		BindResource(statusActionButton, TemplatedControl.ForegroundProperty, "BrandBrush");
		BindPath(statusActionButton, Button.CommandProperty, "Updates.InstallCommand");
		BindPath(statusActionButton, IsVisibleProperty, "Updates.HasUpdate");
		BindPath(statusActionButton, ToolTip.TipProperty, "Updates.UpdateTip");
		statusActionButton.Margin = new Thickness(12, 0, 0, 0);
		statusBar.Children.Add(statusActionButton);

		return statusBar;
	}

	/// <summary>
	/// Takes the selector built so far, which is null at the start of a rule, and appends
	/// "Grid.compact" plus a descendant step. Anything chained after it matches only inside a
	/// compact grid.
	/// </summary>
	static Selector Compact(
		Selector? selector) {
		return selector.OfType<Grid>().Class("compact").Descendant();
	}

	/// <summary>
	/// The Style constructor calls the function with a null starting selector. The setters are
	/// added in argument order, so within one rule a later setter for the same property replaces an
	/// earlier one.
	/// </summary>
	static Style Rule(
		Func<Selector?, Selector> selector,
		params SetterBase[] setters) {
		var style = new Style(selector);
		foreach (var setter in setters) {
			style.Setters.Add(setter);
		}
		return style;
	}

	/// <summary>
	/// Parses path mini-language data into geometry and always adds the "icon" class, which the
	/// remove and addField rules match. Extra classes such as "small" or "tiny" follow it.
	/// </summary>
	static Path Icon(
		string data,
		params string[] classes) {
		var path = new Path {
			Data = Geometry.Parse(data),
		};
		path.Classes.Add("icon");
		path.Classes.AddRange(classes);
		return path;
	}

	/// <summary>
	/// Puts the icon before the label in a horizontal stack, separated by the given spacing.
	/// </summary>
	static StackPanel IconLabel(
		Path icon,
		TextBlock label,
		double spacing) {
		var panel = new StackPanel {
			Orientation = Orientation.Horizontal,
			Spacing = spacing,
		};
		panel.Children.Add(icon);
		panel.Children.Add(label);
		return panel;
	}

	/// <summary>
	/// Adds one style class, such as "header", "command" or "round", so the button picks up the
	/// matching theme rules.
	/// </summary>
	static Button ClassedButton(
		string className,
		object content) {
		var button = new Button {
			Content = content,
		};
		button.Classes.Add(className);
		return button;
	}

	/// <summary>
	/// Sets Name and registers the control in the shared scope, then returns the same control so it
	/// can be used inline. Each name in this file is registered once.
	/// </summary>
	static T Named<T>(
		NameScope nameScope,
		T control,
		string name) where T : StyledElement {
		control.Name = name;
		nameScope.Register(name, control);
		return control;
	}

	/// <summary>
	/// The path resolves against the target's data context, which is inherited down the tree.
	/// </summary>
	static void BindPath(
		AvaloniaObject target,
		AvaloniaProperty property,
		string path) {
		target.Bind(property, new Binding(path));
	}

	/// <summary>
	/// A dynamic resource re-resolves when the resource changes, so theme switches recolor bound
	/// properties without rebuilding the tree.
	/// </summary>
	static void BindResource(
		AvaloniaObject target,
		AvaloniaProperty property,
		string key) {
		target.Bind(property, new DynamicResourceExtension(key));
	}
}
