using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace IxvaRen.Tests;

/// <summary>
/// Serves fixed files over HTTP on 127.0.0.1 and signs them with a new Ed25519 key, as an update feed's
/// publisher does. AppUpdates.Tests takes this file too.
/// </summary>
public sealed class FeedServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    public Dictionary<string, byte[]> Files { get; } = new();
    public string Url { get; }
    public string PublicKey => Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded());

    public FeedServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    /// <summary>The Ed25519 signature of <paramref name="data"/>, in base64 as an appcast carries it.</summary>
    public string Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    public void Dispose() => _listener.Close();
}
