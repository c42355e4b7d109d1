using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace IxvaRen.UI;

/// <summary>
/// Brings the files and links an app is asked to open to the app, however they come: on the
/// first launch's command line, from a second copy through <see cref="SingleInstance"/>, or
/// from the system's open-file and open-link events (macOS, where every launch runs on its
/// own). Each batch arrives on the UI thread with the window brought to the front.
/// </summary>
public sealed class OpenRequests : IDisposable
{
	private readonly Window _window;
	private readonly Func<IReadOnlyList<string>, Task> _open;
	private readonly IActivatableLifetime? _activation;
	private SingleInstance? _listener;

	private OpenRequests(Window window, Func<IReadOnlyList<string>, Task> open, IActivatableLifetime? activation)
	{
		_window = window;
		_open = open;
		_activation = activation;
	}

	/// <summary>
	/// Starts listening for second copies of <paramref name="app"/> on
	/// <paramref name="dataDirectory"/>, and hands the files in <paramref name="args"/> to
	/// <paramref name="open"/> once <paramref name="window"/> has opened.
	/// </summary>
	/// <returns>The listener to dispose at exit.</returns>
	public static OpenRequests Start(Application app, AppIdentity identity, string dataDirectory,
		Window window, string[] args, Func<IReadOnlyList<string>, Task> open)
	{
		var requests = new OpenRequests(window, open, app.TryGetFeature<IActivatableLifetime>());
		requests._listener = SingleInstance.Listen(SingleInstance.PipeName(identity, dataDirectory), requests.Deliver);
		if (requests._activation != null) requests._activation.Activated += requests.OnActivated;

		// The first launch's files wait for the window, so what they show has an owner.
		var files = SingleInstance.FilesIn(args);
		if (files.Count > 0)
		{
			void Opened(object? sender, EventArgs e)
			{
				window.Opened -= Opened;
				requests.Deliver(files);
			}
			window.Opened += Opened;
		}
		return requests;
	}

	/// <summary>
	/// On the UI thread: the window comes forward, and the files, if any, go to the app. A
	/// second launch with nothing to open only brings the window forward.
	/// </summary>
	private void Deliver(IReadOnlyList<string> files) =>
		Dispatcher.UIThread.Post(async () =>
		{
			_window.Activate();
			if (files.Count > 0) await _open(files);
		});

	private void OnActivated(object? sender, ActivatedEventArgs e)
	{
		if (e is FileActivatedEventArgs opened)
			Deliver([.. opened.Files.Select(f => f.TryGetLocalPath()).OfType<string>()]);
		else if (e is ProtocolActivatedEventArgs link)
			Deliver([link.Uri.ToString()]);
	}

	public void Dispose()
	{
		if (_activation != null) _activation.Activated -= OnActivated;
		_listener?.Dispose();
	}
}
