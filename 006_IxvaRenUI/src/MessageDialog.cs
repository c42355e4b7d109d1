using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace IxvaRen.UI;

/// <summary>The shared message window of every IxvaRen app: a title, a message and a row of buttons.</summary>
public static class MessageDialog
{
	/// <summary>
	/// Shows the message and returns the label of the button clicked, or null when the window
	/// was closed another way. The first button is the default one (Enter); the last one
	/// answers Escape.
	/// </summary>
	public static async Task<string?> ShowAsync(Window owner, string title, string message, params string[] buttons)
	{
		string? chosen = null;
		var dialog = new Window
		{
			Title = title,
			SizeToContent = SizeToContent.WidthAndHeight,
			MinWidth = 360,
			MaxWidth = 560,
			CanResize = false,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Icon = owner.Icon,
		};
		DialogFit.Apply(dialog, owner);

		if (buttons.Length == 0) buttons = ["OK"];
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 8
		};
		Button? first = null;
		for (var i = 0; i < buttons.Length; i++)
		{
			var label = buttons[i];
			var button = new Button
			{
				Content = label,
				MinWidth = 80,
				IsDefault = i == 0,
				IsCancel = i == buttons.Length - 1,
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			button.Click += (_, _) =>
			{
				chosen = label;
				dialog.Close();
			};
			first ??= button;
			// The default button sits at the right edge, as OK does in the About window.
			row.Children.Insert(0, button);
		}

		dialog.Content = new StackPanel
		{
			Margin = new Thickness(28, 24, 28, 20),
			Spacing = 20,
			Children =
			{
				new TextBlock
				{
					Text = title,
					FontSize = 18,
					FontWeight = FontWeight.SemiBold,
					TextWrapping = TextWrapping.Wrap
				},
				new SelectableTextBlock
				{
					Text = message,
					LineHeight = 20,
					TextWrapping = TextWrapping.Wrap
				},
				row,
			}
		};

		dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() => first!.Focus(), DispatcherPriority.Input);
		await dialog.ShowDialog(owner);
		return chosen;
	}
}
