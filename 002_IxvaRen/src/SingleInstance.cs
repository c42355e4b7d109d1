using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxvaRen;

/// <summary>
/// Makes the process's data directory single-writer, and hands a second launch's
/// files to the one already running.
/// </summary>
/// <remarks>
/// The file lock claims the directory. The pipe does what the lock can't: it carries
/// the launch that lost the race to the process that won, so the second copy
/// hands over its files and exits. No new instance ever displaces a running one.
///
/// On macOS <see cref="HandedOff"/> always returns <c>false</c>, so every launch
/// runs as its own instance there.
/// </remarks>
public sealed class SingleInstance : IDisposable
{
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    // Held for as long as the process runs, so the lock stays taken.
    private static FileStream? _claim;

    private SingleInstance(string pipeName) => _pipeName = pipeName;

    /// <summary>
    /// A name for this directory's instances — scoped to the user's account and
    /// to the path, so two directories never contend. SHA-256 rather than
    /// <c>string.GetHashCode</c>, which the framework randomises per process.
    /// </summary>
    public static string PipeName(AppIdentity app, string dataDirectory)
    {
        // The newline keeps user and path apart. Trimming the trailing separator makes "C:\Data\"
        // and "C:\Data" name the same pipe.
        string identity = Environment.UserName + "\n"
            + Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // Windows paths are case-insensitive, so case is folded to give one name per directory.
        if (OperatingSystem.IsWindows())
            identity = identity.ToUpperInvariant();

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // 24 hex characters are 96 bits of the hash, e.g. "app-3fa9…" with 24 hex digits after the
        // dash.
        return app.Name.ToLowerInvariant() + "-" + Convert.ToHexStringLower(hash)[..24];
    }

    /// <summary>
    /// Take the directory claim against another copy of this app. The lock file
    /// stays open until the process exits.
    /// </summary>
    /// <param name="dataDirectory">The directory the caller's stores will open for good from here.</param>
    /// <returns>
    /// <c>true</c> if this process now holds the claim, or if the lock file
    /// couldn't be opened for lack of access; <c>false</c> if another process
    /// holds it.
    /// </returns>
    public static bool TryClaim(string dataDirectory)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            // FileShare.None is the lock itself; a second open of the same file fails with an
            // IOException while this stream stays open.
            _claim = new FileStream(Path.Combine(dataDirectory, "running.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false; // another process holds the lock
        }
        catch (UnauthorizedAccessException)
        {
            // Without access to the lock file there is no claim to contend for.
            return true;
        }
    }

    /// <summary>
    /// If another copy already holds <paramref name="dataDirectory"/>, give it
    /// <see cref="FilesIn"/> of <paramref name="args"/> and return <c>true</c>:
    /// the caller exits. If there is no other copy to hand off to, it returns
    /// <c>false</c> and the caller continues as the first instance.
    /// </summary>
    public static bool HandedOff(AppIdentity app, string dataDirectory, string[] args)
    {
        // macOS may hold multiple processes on one data directory.
        if (OperatingSystem.IsMacOS())
            return false;

        if (TryClaim(dataDirectory))
            return false;

        // Losing the claim means another copy owns the directory, so this launch only forwards its
        // files; with no answer after ten seconds the caller runs only if the claim is free by then.
        return TryHandOff(PipeName(app, dataDirectory), FilesIn(args), TimeSpan.FromSeconds(10)) || !TryClaim(dataDirectory);
    }

    /// <summary>
    /// Sends <paramref name="files"/> to the process listening on
    /// <paramref name="pipeName"/> and waits until it has, retrying for as long
    /// as <paramref name="patience"/> allows.
    /// </summary>
    /// <returns>
    /// <c>true</c> once the process has acknowledged; <c>false</c> on patience
    /// running out.
    /// </returns>
    public static bool TryHandOff(string pipeName, IReadOnlyList<string> files, TimeSpan patience)
    {
        // The framing is a 4-byte length in native byte order, then the UTF-8 JSON array;
        // LoopAsync reads exactly the same shape.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(files);
        DateTime deadline = DateTime.UtcNow + patience;

        do
        {
            try
            {
                using NamedPipeClientStream client = new(".", pipeName,
                    PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // A short connect timeout leaves room for several attempts inside the patience
                // window.
                client.Connect(500);
                client.Write(BitConverter.GetBytes(body.Length));
                client.Write(body);
                client.Flush();

                // The acknowledgement confirms the listener received the files.
                Task<int> ack = client.ReadAsync(new byte[1], 0, 1);
                // Only a single byte of 1 counts as delivery; a closed pipe reads 0 and the send
                // is retried.
                if (ack.Wait(TimeSpan.FromSeconds(2)) && ack.Result == 1)
                    return true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException
                                            or UnauthorizedAccessException
                                            or AggregateException)
            {
                // Not listening yet, or listening but not claimed. Try again.
            }

            // The pause stops a busy loop while the listener sets up its next server.
            Thread.Sleep(100);
        }
        while (DateTime.UtcNow < deadline);

        return false;
    }

    /// <summary>
    /// Start accepting hand-offs for <paramref name="pipeName"/>, delivering
    /// each one's file paths to <paramref name="received"/> on the
    /// thread it happens to arrive on.
    /// </summary>
    /// <returns>The instance to <see cref="Dispose"/> at shutdown.</returns>
    public static SingleInstance Listen(string pipeName, Action<IReadOnlyList<string>> received)
    {
        var instance = new SingleInstance(pipeName);
        _ = Task.Run(() => instance.LoopAsync(received));
        return instance;
    }

    /// <summary>
    /// Each pass serves one connection, then disposes the server and creates a fresh one for the
    /// next launcher.
    /// </summary>
    private async Task LoopAsync(Action<IReadOnlyList<string>> received)
    {
        while (!_stop.IsCancellationRequested)
        {
            List<string>? files = null;
            try
            {
                // One instance on the pipe, so connections aren't queued to a
                // second listener on the same name.
                await using (NamedPipeServerStream server = new(_pipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous))
                {
                    await server.WaitForConnectionAsync(_stop.Token);

                    byte[] length = new byte[4];
                    await server.ReadExactlyAsync(length, _stop.Token);

                    int bytes = BitConverter.ToInt32(length);
                    // A negative or oversized length is dropped without an acknowledgement, so the
                    // sender retries until its patience runs out.
                    if (bytes is < 0 or > 1_000_000)
                        continue;

                    byte[] body = new byte[bytes];
                    await server.ReadExactlyAsync(body, _stop.Token);
                    // A JSON null becomes an empty list, so received is never given null.
                    files = JsonSerializer.Deserialize<List<string>>(body) ?? new List<string>();

                    // The acknowledgement tells the launcher its files arrived.
                    await server.WriteAsync(new byte[] { 1 }, _stop.Token);
                    await server.FlushAsync(_stop.Token);
                }

                // Called after the pipe is disposed, so a slow handler does not hold the launcher
                // waiting on its acknowledgement.
                received(files);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // A failed exchange is logged and the loop carries on, so one bad client cannot
                // end the listener.
                Trace.WriteLine("Single instance: " + ex.Message);

                // The pause throttles a pipe that keeps failing, and stopping during it still ends
                // the loop.
                try { await Task.Delay(200, _stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Stops accepting hand-offs. The directory claim is the process's and ends
    /// with it.
    /// </summary>
    public void Dispose()
    {
        // Cancelling wakes the pending wait, which throws OperationCanceledException and ends
        // LoopAsync.
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// The file arguments of a launch, each resolved to an absolute path or a
    /// URI. Switches are skipped, and so is the value that follows
    /// <c>--data-dir</c>.
    /// </summary>
    public static IReadOnlyList<string> FilesIn(string[] args)
    {
        List<string> files = new();

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];

            if (arg == "--data-dir")
            {
                // Skips the directory value too, so it is never taken for a file.
                i++;
                continue;
            }

            // Any other argument starting with a dash is a switch, so a file name beginning with a
            // dash is ignored.
            if (arg.StartsWith('-'))
                continue;

            if (Link(arg) is { } uri)
            {
                files.Add(uri);
                continue;
            }

            // Relative paths resolve against this process's working directory, which the receiving
            // process does not share.
            try { files.Add(Path.GetFullPath(arg)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                            or PathTooLongException)
            {
                // One bad path doesn't void the whole batch.
            }
        }

        return files;
    }

    /// <summary>
    /// A launch argument that is an absolute URI with a scheme of at least two
    /// characters; a file URI is returned as its local path. Anything else
    /// returns <c>null</c>.
    /// </summary>
    public static string? Link(string arg)
    {
        // No colon, or a single letter before it (a drive letter), is not a link.
        int colon = arg.IndexOf(':');
        // Requiring two or more characters before the colon keeps "C:\file" a path, and the scheme
        // characters follow RFC 3986.
        if (colon < 2 || !char.IsAsciiLetter(arg[0])
            || !arg[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
            return null;

        if (!Uri.TryCreate(arg, UriKind.Absolute, out Uri? uri))
            return null;

        // A local file URI is still just a path to a file.
        return uri.IsFile ? uri.LocalPath : arg;
    }
}
