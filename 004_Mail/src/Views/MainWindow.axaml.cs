using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Mail.Core;
using Mail.Services;
using Mail.ViewModels;
using IxvaRen.UI;
using Path = Avalonia.Controls.Shapes.Path;

namespace Mail.Views;

public partial class MainWindow : Window
{
	private IUiServices? _ui;
	private ContextMenu? _moreMenu;
	private GridLength _listWidth = new(360);

	public MainWindow()
	{
		InitializeComponent();

		MessageList.AddHandler(ScrollViewer.ScrollChangedEvent, OnMessageListScrolled,
			RoutingStrategies.Direct | RoutingStrategies.Bubble);

		DataContextChanged += (_, _) =>
		{
			if (Vm is { } vm)
			{
				// The stored width is clamped to 280–700 so a corrupt or extreme saved value
				// cannot squeeze out the reader or sidebar; e.g. a saved 900 becomes 700.
				_listWidth = new GridLength(Math.Clamp(vm.MessageListWidth, 280, 700));
				// In compact mode the grid has one column, so index 1 may not exist; the width is
				// kept in _listWidth until the wide layout rebuilds the columns.
				if (!vm.IsCompact)
				{
					BodyGrid.ColumnDefinitions[1].Width = _listWidth;
				}
				SetUpShortcuts(vm);
				ApplyLayout();
			}
		};

		// Remember the user's message-list width across sessions.
		Closing += (_, _) =>
		{
			if (Vm is { } vm)
			{
				// In compact mode the grid has no list column, so the width remembered on entering
				// compact is saved instead of a column width.
				vm.MessageListWidth = vm.IsCompact ? _listWidth.Value : BodyGrid.ColumnDefinitions[1].ActualWidth;
				vm.SaveNow();
			}
		};

		SizeChanged += (_, _) => ApplyLayout();

		// Compact mode: tapping a mailbox or message moves the window to the next page.
		MailboxList.Tapped += OnMailboxTapped;
		MessageList.Tapped += OnMessageTapped;
	}

	private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

	public void UseServices(IUiServices ui) => _ui = ui;

	/// <summary>Rearranges the body for the window width. Below the breakpoint the
	/// columns collapse to one — sidebar page, list page, reading page.</summary>
	private void ApplyLayout()
	{
		if (Vm is not { } vm)
		{
			return;
		}
		// A zero width means the window has not been measured yet; treating it as wide avoids
		// flashing into compact before the first layout.
		var compact = Bounds.Width > 0 && Bounds.Width < 720;
		// Skips the rebuild when nothing changed, since replacing ColumnDefinitions on every
		// resize would reset a width dragged by the splitter. The count check also catches the
		// first call, when the XAML columns may not match the mode.
		if (compact == vm.IsCompact && BodyGrid.ColumnDefinitions.Count == (compact ? 1 : 4))
		{
			return;
		}
		// Entering compact keeps the list width the user had in the wide layout.
		if (compact && BodyGrid.ColumnDefinitions.Count == 4)
		{
			// ActualWidth is 0 before the first layout pass, so the previous remembered width is
			// kept in that case.
			var width = BodyGrid.ColumnDefinitions[1].ActualWidth;
			_listWidth = new GridLength(width > 0 ? width : _listWidth.Value);
		}
		// Set before the columns are replaced so bindings that hide panes per page see the new
		// mode along with the new layout.
		vm.IsCompact = compact;

		// One column in compact, three otherwise — placements recomputed to match.
		BodyGrid.ColumnDefinitions = compact
			? new ColumnDefinitions("*")
			: new ColumnDefinitions
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(_listWidth),
				new ColumnDefinition(new GridLength(12)),
				new ColumnDefinition(GridLength.Star),
			};
		Grid.SetColumn(NavPane, 0);
		// All panes share column 0 in compact; which one shows is decided by the view model's
		// current page, not by placement.
		Grid.SetColumn(ListPane, compact ? 0 : 1);
		Grid.SetColumn(Splitter, compact ? 0 : 2);
		Grid.SetColumn(ReaderPane, compact ? 0 : 3);
	}

	private void OnMailboxTapped(object? sender, TappedEventArgs e)
	{
		if (Vm is not { IsCompact: true } vm)
		{
			return;
		}
		var source = e.Source as Control;
		// The tap source is often a text block inside the item template, whose DataContext is
		// already the node; the ListBoxItem ancestor covers taps on item padding.
		var item = source?.DataContext ?? source?.FindAncestorOfType<ListBoxItem>()?.DataContext;
		if (item is not MailboxNode)
		{
			return;
		}
		// Post after the tap has finished, so the list finishes settling before the
		// page change rather than racing it.
		Dispatcher.UIThread.Post(vm.ShowMessagesPage, DispatcherPriority.Background);
	}

	private void OnMessageTapped(object? sender, TappedEventArgs e)
	{
		if (Vm is not { IsCompact: true } vm
			|| (e.Source as Control)?.DataContext is not MessageItemViewModel)
		{
			return;
		}
		Dispatcher.UIThread.Post(vm.ShowMessagePage, DispatcherPriority.Background);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Escape goes back a page — but not while a text box has focus.
		if (!e.Handled && Vm?.ShowsBack == true && e.Key == Key.Escape
			&& e.KeyModifiers == KeyModifiers.None
			&& FocusManager?.GetFocusedElement() is not TextBox)
		{
			e.Handled = true;
			Vm.BackCommand.Execute(null);
		}
	}

	private void OnMoreClick(object? sender, RoutedEventArgs e)
	{
		if (Vm is not { } vm || sender is not Control target)
		{
			return;
		}
		var mod = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
		// Closes any menu still open from an earlier click, since each click builds a fresh menu
		// with current labels and update state.
		_moreMenu?.Close();
		var menu = _moreMenu = new ContextMenu
		{
			Items =
			{
				Item("New Message", vm.NewMessageCommand, Key.N, mod),
				Item("Get New Mail", vm.GetMailCommand, Key.N, mod | KeyModifiers.Shift),
				new Separator(),
				Item("Reply", vm.ReplyCommand, Key.R, mod),
				Item("Reply All", vm.ReplyAllCommand, Key.R, mod | KeyModifiers.Shift),
				Item("Forward", vm.ForwardCommand, Key.F, mod | KeyModifiers.Shift),
				new Separator(),
				Item(vm.ReadToggleLabel, vm.ToggleReadCommand, Key.U, mod | KeyModifiers.Shift),
				Item(vm.FlagToggleLabel, vm.ToggleFlagCommand, Key.L, mod | KeyModifiers.Shift),
				Item("Archive", vm.ArchiveCommand, Key.A,
					mod | KeyModifiers.Control | (OperatingSystem.IsMacOS() ? KeyModifiers.None : KeyModifiers.Shift)),
				Item(vm.JunkLabel, vm.JunkCommand, Key.J, mod | KeyModifiers.Shift),
				Item("Delete", vm.DeleteCommand, Key.Delete),
				Item("Print…", new RelayAction(() => Body.Print(), () => vm.Reader.HasMessage)),
				new Separator(),
				Item("Add Account…", vm.AddAccountCommand),
				Item("Settings…", vm.OpenSettingsCommand),
			}
		};
		if (vm.Updates.HasUpdate)
		{
			menu.Items.Add(Item(vm.Updates.UpdateLabel, vm.Updates.InstallCommand));
		}
		menu.Items.Add(Item("About Cheaha Mail", new RelayAction(ShowAbout)));
		menu.Open(target);
	}

	// List selection pushes into the view model so toolbar commands track it.
	private void OnMessageSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (Vm is not { } vm)
		{
			return;
		}
		// Multiple selection is supported; an empty list is passed rather than null so commands
		// can read the count.
		vm.SetSelection(MessageList.SelectedItems?.OfType<MessageItemViewModel>().ToList() ?? []);
	}

	// Double-click a draft to resume composing it.
	private void OnMessageDoubleTapped(object? sender, TappedEventArgs e)
	{
		if (Vm is { } vm && vm.SelectedMessage is { } item)
		{
			vm.OpenDraft(item);
		}
	}

	private void OnMessageListKeyDown(object? sender, KeyEventArgs e)
	{
		if (Vm is not { } vm)
		{
			return;
		}
		// Backspace and Delete delete the selection.
		if (e.Key is Key.Back or Key.Delete && e.KeyModifiers == KeyModifiers.None
			&& vm.DeleteCommand.CanExecute(null))
		{
			vm.DeleteCommand.Execute(null);
			e.Handled = true;
			return;
		}
		// Enter opens the message — in compact mode that moves to the reading page.
		if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && vm.IsCompact)
		{
			vm.ShowMessagePage();
			e.Handled = true;
		}
	}

	// Infinite scroll: reaching the bottom asks for the next page.
	private void OnMessageListScrolled(object? sender, ScrollChangedEventArgs e)
	{
		if (e.Source is not ScrollViewer scroll || Vm is not { CanLoadMore: true } vm)
		{
			return;
		}
		// Loads when within 300 pixels of the bottom, so the next page arrives before the user
		// reaches the end. Repeated scroll events are limited by CanLoadMore and CanExecute.
		if (scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 300
			&& vm.LoadMoreCommand.CanExecute(null))
		{
			vm.LoadMoreCommand.Execute(null);
		}
	}

	private void OnMoveMenuOpening(object? sender, System.EventArgs e)
	{
		if (sender is not MenuFlyout { } flyout || Vm is not { } vm)
		{
			return;
		}
		var items = new System.Collections.Generic.List<MenuItem>();
		foreach (var folder in vm.MoveTargets())
		{
			var item = new MenuItem
			{
				Header = folder.Role == FolderRole.Other ? folder.Path : folder.Name,
				Icon = new Path { Classes = { "icon", "small" }, Data = Geometry.Parse(Icons.ForRole(folder.Role)) },
			};
			// The folder is captured per iteration, so each item moves to its own target.
			item.Click += async (_, _) => await vm.MoveToAsync(folder);
			items.Add(item);
		}
		if (items.Count == 0)
		{
			// A disabled placeholder keeps the flyout from opening empty when there is no other
			// folder to move to.
			items.Add(new MenuItem { Header = "No other mailboxes", IsEnabled = false });
		}
		// Items, not ItemsSource: the open flyout's presenter shows only changes to its Items.
		flyout.Items.Clear();
		items.ForEach(i => flyout.Items.Add(i));
	}

	/// <summary>
	/// Async void is needed for an event handler; an exception thrown by the awaited calls is not
	/// caught here.
	/// </summary>
	private async void OnLinkClicked(object? sender, System.Uri uri)
	{
		if (Vm is not { } vm)
		{
			return;
		}
		if (uri.Scheme == "mailto")
		{
			// A mailto: link opens a new message in the app.
			await vm.ComposeToAsync(uri);
		}
		else if (_ui is not null)
		{
			// Non-mailto links are opened only when services were supplied through UseServices;
			// otherwise the click is ignored.
			await _ui.OpenUrlAsync(uri);
		}
	}

	private static AttachmentViewModel? AttachmentOf(object? sender) =>
		(sender as Control)?.DataContext as AttachmentViewModel;

	private void OnAttachmentClick(object? sender, RoutedEventArgs e) =>
		Vm?.OpenAttachmentCommand.Execute(AttachmentOf(sender));

	private void OnAttachmentSave(object? sender, RoutedEventArgs e) =>
		Vm?.SaveAttachmentCommand.Execute(AttachmentOf(sender));

	private void OnPrintClick(object? sender, RoutedEventArgs e) => Body.Print();

	/// <summary>Return searches; Escape clears back to the mailbox and returns focus
	/// to the message list.</summary>
	private void OnSearchKeyDown(object? sender, KeyEventArgs e)
	{
		if (Vm is not { } vm)
		{
			return;
		}
		if (e.Key == Key.Enter)
		{
			vm.SearchCommand.Execute(null);
			e.Handled = true;
		}
		else if (e.Key == Key.Escape)
		{
			vm.ClearSearchCommand.Execute(null);
			MessageList.Focus();
			e.Handled = true;
		}
	}

	private void OnAboutClick(object? sender, RoutedEventArgs e) => ShowAbout();

	public void ShowAbout()
	{
		AboutDialog.ShowAsync(this, Product.About, AppUpdates.AboutControls(Vm?.Updates));
	}

	/// <summary>Builds the macOS menu bar — File / Mailbox / Message, in the mail
	/// convention — and registers the same shortcut set as window key bindings on other
	/// platforms. The toolbar buttons carry their key combinations as tooltips.</summary>
	private void SetUpShortcuts(MainWindowViewModel vm)
	{
		var mod = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
		var shortcuts = new Shortcut[]
		{
			new("File", "New Message", Key.N, mod, vm.NewMessageCommand),
			new("Mailbox", "Get New Mail", Key.N, mod | KeyModifiers.Shift, vm.GetMailCommand),
			new("Message", "Reply", Key.R, mod, vm.ReplyCommand),
			new("Message", "Reply All", Key.R, mod | KeyModifiers.Shift, vm.ReplyAllCommand),
			new("Message", "Forward", Key.F, mod | KeyModifiers.Shift, vm.ForwardCommand),
			new("Message", "Mark as Read / Unread", Key.U, mod | KeyModifiers.Shift, vm.ToggleReadCommand),
			new("Message", "Flag / Unflag", Key.L, mod | KeyModifiers.Shift, vm.ToggleFlagCommand),
			new("Message", "Archive", Key.A,
				mod | KeyModifiers.Control | (OperatingSystem.IsMacOS() ? KeyModifiers.None : KeyModifiers.Shift), vm.ArchiveCommand),
			new("Message", "Move to Junk", Key.J, mod | KeyModifiers.Shift, vm.JunkCommand),
		};
		// This method runs on every DataContext change, so old bindings tied to a previous view
		// model are cleared first.
		KeyBindings.Clear();
		KeyBindings.Add(new KeyBinding // focus search: Cmd/Ctrl+F
		{
			Gesture = new KeyGesture(Key.F, mod),
			Command = new RelayAction(() =>
			{
				SearchBox.Focus();
				SearchBox.SelectAll();
			}),
		});
		// On macOS the native menu gestures act as the shortcuts, so no window key bindings are
		// added there beyond search focus; adding both would fire a command twice.
		if (OperatingSystem.IsMacOS())
		{
			var menu = new NativeMenu();
			foreach (var group in shortcuts.GroupBy(s => s.Menu))
			{
				var submenu = new NativeMenu();
				foreach (var shortcut in group)
				{
					submenu.Add(new NativeMenuItem(shortcut.Header)
					{
						Gesture = new KeyGesture(shortcut.Key, shortcut.Modifiers),
						Command = shortcut.Command,
					});
				}
				// Add Account has no shortcut, so it is appended to the Mailbox menu by hand after
				// the shortcut items.
				if (group.Key == "Mailbox")
				{
					submenu.Add(new NativeMenuItemSeparator());
					submenu.Add(new NativeMenuItem("Add Account…") { Command = vm.AddAccountCommand });
				}
				menu.Add(new NativeMenuItem(group.Key) { Menu = submenu });
			}
			NativeMenu.SetMenu(this, menu);
		}
		else
		{
			foreach (var shortcut in shortcuts)
			{
				KeyBindings.Add(new KeyBinding
				{
					Gesture = new KeyGesture(shortcut.Key, shortcut.Modifiers),
					Command = shortcut.Command,
				});
			}
		}
		ToolTip.SetTip(NewMessageButton, Hint("New message", Key.N, mod));
		ToolTip.SetTip(GetMailButton, Hint("Get new mail", Key.N, mod | KeyModifiers.Shift));
		ToolTip.SetTip(ReplyButton, Hint("Reply", Key.R, mod));
		ToolTip.SetTip(ReplyAllButton, Hint("Reply all", Key.R, mod | KeyModifiers.Shift));
		ToolTip.SetTip(ForwardButton, Hint("Forward", Key.F, mod | KeyModifiers.Shift));
		ToolTip.SetTip(DeleteButton, "Delete (Delete)");
		ToolTip.SetTip(ReadButton, Hint("Mark as read or unread", Key.U, mod | KeyModifiers.Shift));
		ToolTip.SetTip(FlagButton, Hint("Flag", Key.L, mod | KeyModifiers.Shift));
	}
}
