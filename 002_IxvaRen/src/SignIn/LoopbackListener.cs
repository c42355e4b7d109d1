using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxvaRen.SignIn;

/// <summary>
/// A one-shot HTTP listener on http://localhost:PORT/ for the OAuth redirect.
/// The browser opens http://localhost:PORT/?code=... and we answer with a page
/// that closes itself. Some corporate networks resolve localhost to ::1 and
/// others to 127.0.0.1, so when the picked port is also free on IPv6 loopback
/// we listen on both and accept whichever arrives.
/// </summary>
sealed class LoopbackListener : IDisposable
{
    /// <summary>
    /// Holds the IPv4 listener first and, when it started, an IPv6 listener on the same port;
    /// Dispose stops every one of them.
    /// </summary>
    readonly List<TcpListener> _listeners = new();

    LoopbackListener() { }

    public int Port { get; private set; }

    /// <summary>Listen on a port the system chooses.</summary>
    public static LoopbackListener Start()
    {
        // Port 0 lets the system choose a free port; the IPv6 listener then has to reuse that same
        // number, so IPv4 always starts first.
        var v4 = new TcpListener(IPAddress.Loopback, 0);
        v4.Start();
        var listener = new LoopbackListener();
        listener._listeners.Add(v4);
        listener.Port = ((IPEndPoint)v4.LocalEndpoint).Port;

        // A port can be free on IPv4 and held (or firewalled) on IPv6, or the
        // reverse, so only count a listener that actually came up.
        try
        {
            var v6 = new TcpListener(IPAddress.IPv6Loopback, listener.Port);
            v6.Start();
            listener._listeners.Add(v6);
        }
        catch (SocketException)
        {
        }
        return listener;
    }

    /// <summary>Wait for the redirect's query string.</summary>
    public async Task<Dictionary<string, string>> WaitForCallbackAsync(
        Func<Dictionary<string, string>, string> respond, CancellationToken ct)
    {
        // Each listener keeps one accept pending; the one that answered gets a
        // fresh accept before its connection is handled.
        var pending = _listeners.ToDictionary(l => l, l => l.AcceptTcpClientAsync(ct).AsTask());
        while (true)
        {
            var done = await Task.WhenAny(pending.Values);
            // Maps the finished task back to its listener so that only that listener's accept is
            // replaced and the other stays pending.
            var listener = pending.First(kv => kv.Value == done).Key;
            using var client = await done;
            // The new accept is queued before the request is read, so a connection arriving during
            // a slow read is not lost.
            pending[listener] = listener.AcceptTcpClientAsync(ct).AsTask();
            var stream = client.GetStream();
            var path = await ReadRequestPathAsync(stream, ct);
            var query = ParseQuery(path);
            // Browsers probe the loopback address for other things (an icon,
            // Chrome's Safe Browsing list through a proxy) while sign-in is in
            // flight. A stray connection must not end the wait.
            if (path is null || (!query.ContainsKey("code") && !query.ContainsKey("error")))
            {
                // One that closed or reset the connection can't be answered.
                try { await WriteAsync(stream, "404 Not Found", string.Empty, ct); } catch (IOException) { }
                continue;
            }
            await WriteAsync(stream, "200 OK", respond(query), ct);
            return query;
        }
    }

    static async Task<string?> ReadRequestPathAsync(NetworkStream stream, CancellationToken ct)
    {
        // The request line and headers must fit in 16 KiB; anything past that is never read and
        // only the first line is parsed.
        var buffer = new byte[16 * 1024];
        var read = 0;
        // A connection that never sends a request line (a health check, a
        // port scanner) must not hold the wait open indefinitely.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), timeout.Token);
                if (n == 0) break;
                read += n;
                // Decodes the whole buffer again on every read so that a "\r\n\r\n" split across
                // two reads is still found.
                if (Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n", StringComparison.Ordinal))
                    break;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (IOException)
        {
            // Closed or reset before its request came (a browser's preconnect).
            return null;
        }
        // "GET /?code=...&session_state=...&... HTTP/1.1"
        var line = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0];
        var parts = line.Split(' ');
        // Anything other than GET, or a malformed line, gives null, and the caller answers it with
        // 404.
        return parts.Length >= 2 && parts[0] == "GET" ? parts[1] : null;
    }

    internal static Dictionary<string, string> ParseQuery(string? path)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var queryStart = path?.IndexOf('?') ?? -1;
        if (queryStart < 0) return result;
        // Empty pairs such as "a=1&&b=2" are skipped, and a repeated key keeps its last value.
        foreach (var pair in path![(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            result[Uri.UnescapeDataString(kv[0])] =
                kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : string.Empty;
        }
        return result;
    }

    static async Task WriteAsync(NetworkStream stream, string status, string html, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(html);
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }

    public void Dispose()
    {
        foreach (var listener in _listeners)
            listener.Stop();
    }
}
