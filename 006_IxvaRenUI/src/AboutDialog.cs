using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using IxvaRen.Updates;

namespace IxvaRen.UI;

/// <summary>
/// What an About window shows: the product's <c>About</c> module supplies this, and
/// every IxvaRen product uses the same window so they all look the same.
/// Construct with <c>new AboutInfo(...) { Details = ..., Contacts = ... }</c>. The
/// version and copyright come from the app's entry assembly.
/// </summary>
public sealed record AboutInfo(
	string Name,
	string Tagline,
	string Logo,
	string? PrivacyNote = null)
{
	/// <summary>One per line, between the version lines and the copyright.</summary>
	public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();

	/// <summary>One per line, after the copyright.</summary>
	public IReadOnlyList<string> Contacts { get; init; } = Array.Empty<string>();
}

/// <summary>The shared About window of every IxvaRen app.</summary>
public static class AboutDialog
{
	/// <summary>Shows the window. <paramref name="extras"/> adds controls beside OK.</summary>
	public static async Task ShowAsync(
		Window owner,
		AboutInfo about,
		Func<Window, IEnumerable<Control>>? extras = null)
	{
		var assembly = Assembly.GetEntryAssembly();
		var version = assembly?.GetName().Version?.ToString(3) ?? "0.0.0";
		var framework = AppMode.IsDevelopment ? $".NET {Environment.Version}" : "";
		var copyright = assembly?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
		var lines = new List<string> { $"Version {version}", framework };
		lines.AddRange(about.Details);
		lines.Add(copyright);
		lines.AddRange(about.Contacts);

		var dialog = new Window
		{
			Title = "About " + about.Name,
			SizeToContent = SizeToContent.WidthAndHeight,
			MinWidth = 360,
			MaxWidth = 560,
			CanResize = false,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			Icon = owner.Icon,
		};
		// Runs before any content is set, so at a compact owner width the MinWidth of 360 is
		// lifted and MaxWidth capped to the owner before the window measures itself.
		DialogFit.Apply(dialog, owner);

		var ok = new Button
		{
			Content = "OK",
			MinWidth = 80,
			IsDefault = true,
			IsCancel = true,
			HorizontalContentAlignment = HorizontalAlignment.Center
		};
		ok.Click += (_, _) => dialog.Close();

		var buttons = new DockPanel { LastChildFill = false };
		DockPanel.SetDock(ok, Dock.Right);
		buttons.Children.Add(ok);
		// Extras get the dialog so they can close it; OK is docked right and the rest fill from
		// the left, so OK stays at the right edge whatever is added.
		foreach (var extra in extras?.Invoke(dialog) ?? Array.Empty<Control>())
			buttons.Children.Add(extra);

		dialog.Content = new StackPanel
		{
			Margin = new Thickness(28, 24, 28, 20),
			Spacing = 20,
			Children =
			{
				Header(about),
				new SelectableTextBlock
				{
					Text = string.Join("\n",
						lines.Where(line => line.Length > 0)),
					Opacity = 0.8,
					LineHeight = 20,
					TextWrapping = TextWrapping.Wrap
				},
				buttons,
			}
		};
		// Between the text and the buttons; left out when the app leaves this empty.
		if (about.PrivacyNote is { Length: > 0 } note)
			((StackPanel)dialog.Content).Children.Insert(2, Notes(note));

		// Focus is posted at input priority after opening, because focusing before the window is
		// shown has no effect; Enter and Escape then reach OK.
		dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() => ok.Focus(), DispatcherPriority.Input);
		await dialog.ShowDialog(owner);
	}

	/// <summary>The privacy note, on the theme's chip background.</summary>
	private static Border Notes(string note)
	{
		var border = new Border
		{
			Classes = { "section" },
			Child = new TextBlock
			{
				Text = note,
				Classes = { "muted" },
				LineHeight = 18,
				TextWrapping = TextWrapping.Wrap
			}
		};
		// A resource observable rather than a one-time lookup, so the chip background follows a
		// theme change while the window is open.
		border.Bind(
			Border.BackgroundProperty,
			border.GetResourceObservable("ChipBackground"));
		return border;
	}

	private static StackPanel Header(AboutInfo about)
	{
		// The logo must be an asset URI the asset loader can open; a bad or missing one throws
		// here and the window never opens.
		var logo = new Image
		{
			Source = new Bitmap(AssetLoader.Open(new Uri(about.Logo))),
			Width = 44,
			Height = 44,
			VerticalAlignment = VerticalAlignment.Center
		};
		RenderOptions.SetBitmapInterpolationMode(
			logo, BitmapInterpolationMode.HighQuality);

		return new StackPanel
		{
			Spacing = 6,
			Children =
			{
				new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 14,
					Children =
					{
						logo,
						new TextBlock
						{
							Text = about.Name,
							FontSize = 34,
							FontWeight = FontWeight.Light,
							VerticalAlignment = VerticalAlignment.Center
						}
					}
				},
				new TextBlock { Text = about.Tagline, FontSize = 15, Opacity = 0.7, TextWrapping = TextWrapping.Wrap }
			}
		};
	}
}
