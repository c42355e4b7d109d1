using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Controls;
using IxvaRen.Updates;

namespace IxvaRen.UI;

/// <summary>
/// What makes an app check for a newer version of itself: the check a user asks for,
/// the automatic check, and the state of the install button. This is the part that is
/// the same in every app; where the update action sits stays in each app's shell.
/// </summary>
public sealed class AppUpdates : INotifyPropertyChanged
{
	/// <param name="service">The product's update service, from <see cref="Service"/>.</param>
	/// <param name="product">Its name, its website and where to ask.</param>
	/// <param name="checkAutomatically">Whether a check is automatic, read at each check.</param>
	/// <param name="setCheckAutomatically">Turns it on and off; the product persists this.</param>
	/// <param name="ask">Shows a message with buttons and returns the one chosen.</param>
	/// <param name="setStatus">A status line; empty clears it.</param>
	/// <param name="close">Closes the window after an update was installed.</param>
	public AppUpdates(
		UpdateService service, UpdateProduct product,
		Func<bool> checkAutomatically, Action<bool> setCheckAutomatically,
		Func<string, string, string[], Task<string?>> ask,
		Action<string> setStatus, Action close)
	{
		_service = service;
		Product = product;
		_checkAutomatically = checkAutomatically;
		_setCheckAutomatically = setCheckAutomatically;
		_ask = ask;
		_setStatus = setStatus;
		_close = close;
		// The install command reads HasUpdate on each query, so it is disabled both with no update
		// and while an install runs.
		_install = new Command(() => _ = InstallAsync(), () => HasUpdate);
	}

	/// <summary>The last sentence of the install prompt.</summary>
	public string KeptNote { get; init; } = "Your accounts and settings are kept.";

	public event PropertyChangedEventHandler? PropertyChanged;

	public UpdateProduct Product { get; }

	/// <summary>Whether this copy runs as an AppImage, the only kind this installs over.</summary>
	public bool IsAppImage => _service.Kind == InstallKind.AppImage;

	private AvailableUpdate? _available;

	public AvailableUpdate? Available
	{
		get => _available;
		private set
		{
			// Reference equality on the record's value check stops repeated notifications when a
			// check returns the same update.
			if (_available == value) return;
			_available = value;
			Changed(nameof(Available));
			Changed(nameof(HasUpdate));
			Changed(nameof(UpdateLabel));
			Changed(nameof(UpdateTip));
			// CanExecuteChanged has to be raised by hand, since the command does not observe
			// HasUpdate.
			_install.Refresh();
		}
	}

	private bool _isInstalling;

	public bool IsInstalling
	{
		get => _isInstalling;
		private set
		{
			if (_isInstalling == value) return;
			_isInstalling = value;
			Changed(nameof(IsInstalling));
			Changed(nameof(HasUpdate));
			_install.Refresh();
		}
	}

	public bool HasUpdate => Available is not null && !IsInstalling;

	public string UpdateLabel
		=> Available is { } found ? "Update to " + found.Version : string.Empty;

	public string UpdateTip => Available is { } found
		? $"{Product.Name} {found.Version} is available (this is {_service.Version}). " +
			"Click to install it."
		: string.Empty;

	/// <summary>The button's command; it does nothing until there is an update.</summary>
	public ICommand InstallCommand => _install;

	public bool CheckAutomatically
	{
		get => _checkAutomatically();
		set
		{
			// Comparing first avoids persisting and notifying again when the check box echoes the
			// current value back.
			if (_checkAutomatically() == value) return;
			_setCheckAutomatically(value);
			Changed(nameof(CheckAutomatically));
			// Turning checking on starts the loop; Start ignores this if a loop is already
			// running.
			if (value) Start();
		}
	}

	private readonly UpdateService _service;
	private readonly Func<bool> _checkAutomatically;
	private readonly Action<bool> _setCheckAutomatically;
	private readonly Func<string, string, string[], Task<string?>> _ask;
	private readonly Action<string> _setStatus;
	private readonly Action _close;
	private readonly Command _install;
	private bool _looping;

	private sealed class Command(Action execute, Func<bool> canExecute) : ICommand
	{
		public event EventHandler? CanExecuteChanged;

		public bool CanExecute(object? parameter) => canExecute();

		public void Execute(object? parameter)
		{
			if (canExecute()) execute();
		}

		public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// A first check shortly after the UI is up, then one in every 24 hours for as long
	/// as automatic checking stays on. It is a notification, not an installation: the
	/// user's click is the event. Only starts once per instance, and not at all when the
	/// service cannot update.
	/// </summary>
	public void Start()
	{
		// _looping stays true while a loop sleeps, so turning checking off and on within 24 hours
		// does not start a second loop.
		if (_looping || !_service.CanUpdate || !_checkAutomatically()) return;
		_looping = true;
		_ = CheckLoopAsync();
	}

	private async Task CheckLoopAsync()
	{
		await Task.Delay(TimeSpan.FromSeconds(30));
		// The setting is read before each round, so turning it off ends the loop after its current
		// wait, at most 24 hours later.
		while (_checkAutomatically())
		{
			try
			{
				var found = await _service.CheckAsync();
				// A check finding nothing keeps an update found earlier, so the button does not
				// disappear on a later empty result.
				Available = found ?? Available;
			}
			catch (Exception ex)
			{
				// Automatic check failures are only traced: nobody asked, so no message interrupts
				// the user.
				Trace.WriteLine("Checking for updates failed: " + ex.Message);
			}
			await Task.Delay(TimeSpan.FromHours(24));
		}
		_looping = false;
	}

	/// <summary>
	/// The check a user asks for: it offers to install a found update, reports a failed
	/// check, and says so when this is the latest release. The product's automatic
	/// checking does not gate it: a person asked.
	/// </summary>
	public async Task CheckNowAsync()
	{
		if (_service.Reason is { } reason)
		{
			// The service's own words for why it cannot update.
			await _ask("Check for Updates", reason, new[] { "OK" });
			return;
		}
		_setStatus("Checking for updates…");
		AvailableUpdate? update;
		try
		{
			update = await _service.CheckAsync();
		}
		catch (Exception ex)
		{
			// The status line is cleared before the message, so it does not still read "Checking"
			// behind it.
			_setStatus("");
			await _ask("Check for Updates",
				"Checking for updates failed: " + ex.Message, new[] { "OK" });
			return;
		}
		_setStatus("");
		// Set before prompting so the button reflects the result even if the user picks Later.
		Available = update;
		if (update is null)
			await _ask("Check for Updates",
				Product.Name + " " + _service.Version + " is the latest release.",
				new[] { "OK" });
		else
			await InstallAsync();
	}

	private async Task InstallAsync()
	{
		// Guards a second prompt when the button and a manual check both reach this while
		// installing.
		if (Available is not { } update || IsInstalling) return;
		var name = Product.Name;
		var choice = await _ask(
			"Install Update",
			$"{name} {update.Version} is available (this is {_service.Version}).\n\n" +
			"Install it now? It's downloaded and checked first; then the AppImage is " +
			$"replaced and {name} starts again. {KeptNote}",
			new[] { "Install", "Later" });
		// Declining, or a copy not started from an AppImage, leaves Available set so the button
		// can be used later.
		if (choice != "Install" || UpdateService.AppImagePath is not { } appImage) return;

		IsInstalling = true;
		try
		{
			var progress = new Progress<int>(percent =>
				_setStatus($"Downloading {name} {update.Version}… {percent}%"));
			var staged = await _service.DownloadAsync(update, progress);
			_setStatus($"Installing {name} {update.Version}…");
			UpdateService.ReplaceAppImage(staged, appImage);
			// Set before closing so the exit path can start the new image; on failure it stays
			// unset and nothing restarts.
			RestartPath = appImage;
			_close();
		}
		catch (Exception ex)
		{
			// Re-enables the button so the user can retry after reading the message.
			IsInstalling = false;
			_setStatus("The update wasn't installed.");
			// Only access and I/O errors point to the website, as a folder the user cannot write
			// to is their likely cause.
			var permission = ex is UnauthorizedAccessException or IOException
				? " The AppImage's folder may not be writable: download the new AppImage " +
					"from " + Product.Website + " instead."
				: "";
			await _ask(
				"Install Update",
				$"{name} {update.Version} wasn't installed: {ex.Message}{permission}",
				new[] { "OK" });
		}
	}

	/// <summary>About's extra controls for an AppImage: installation only makes sense there.</summary>
	public static Func<Window, IEnumerable<Control>>? AboutControls(AppUpdates? updates)
	{
		// Returns null rather than an empty list so About shows only OK for other install kinds.
		if (updates is not { IsAppImage: true }) return null;
		return dialog => Controls(dialog, updates);
	}

	private static IEnumerable<Control> Controls(Window dialog, AppUpdates updates)
	{
		var checkUpdates = new Button { Content = "Check for Updates…" };
		checkUpdates.Click += async (_, _) =>
		{
			// About closes before the check shows its messages.
			dialog.Close();
			await updates.CheckNowAsync();
		};
		var automatic = new CheckBox
		{
			Content = "Check automatically",
			IsChecked = updates.CheckAutomatically,
			Margin = new Avalonia.Thickness(12, 0, 0, 0)
		};
		automatic.IsCheckedChanged += (_, _)
			=> updates.CheckAutomatically = automatic.IsChecked == true;
		return new Control[] { checkUpdates, automatic };
	}

	/// <summary>
	/// The AppImage an update replaced, for <see cref="RestartIfUpdated"/> at the very exit.
	/// </summary>
	public static string? RestartPath { get; private set; }

	/// <summary>
	/// Starts the replaced AppImage again with the given arguments; a no-op without an
	/// update. Call it at the very exit.
	/// </summary>
	public static void RestartIfUpdated(string[] args)
	{
		var executable = RestartPath;
		if (executable is null) return;
		// Arguments are added one by one to ArgumentList so each reaches the new process unsplit
		// and unquoted by the shell.
		var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false };
		foreach (var argument in args)
			startInfo.ArgumentList.Add(argument);
		try
		{
			Process.Start(startInfo);
		}
		catch (Exception ex)
		{
			// A failed restart is only traced, as the app is already exiting and has no window to
			// report it in.
			Trace.WriteLine("Could not restart " + executable + ": " + ex.Message);
		}
	}

	/// <summary>
	/// A product's <see cref="UpdateService"/> for the assembly's version, with the
	/// <c>UpdatePublicKey</c> and <c>UpdateBaseUrl</c> metadata values.
	/// <paramref name="metadata"/> reads one metadata value, e.g. <c>k =&gt; asm.GetCustomAttribute&lt;AssemblyMetadataAttribute&gt;(k)?.Value</c>.
	/// </summary>
	public static UpdateService Service(
		UpdateProduct product, Assembly assembly, Func<string, string?> metadata)
	{
		var version = assembly.GetName().Version?.ToString(3) ?? "0.0.0";
		return new UpdateService(product, version,
			metadata("UpdatePublicKey"), metadata("UpdateBaseUrl"));
	}

	private void Changed([CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
