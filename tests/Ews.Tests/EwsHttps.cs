using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EwsServer;

namespace Ews.Tests;

/// <summary>
/// The EWS stand-in on free ports with HTTPS, which the programs need for a password. Its certificate is trusted as a
/// try trusts it: alone in the directory SSL_CERT_DIR names, set natively when the test assembly loads, before this
/// process's first TLS use (.NET keeps its own copy of the environment). Mail.Tests and Contacts.Tests take this file too.
/// </summary>
public static class EwsHttps
{
    public static readonly string[] Hosts = ["ews.test"];

    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Trust()
    {
        var dir = Directory.CreateTempSubdirectory("ews-cert-").FullName;
        File.WriteAllText(Path.Combine(dir, "ews-stand-in.pem"), EwsStandIn.CertificateFor(Hosts).ExportCertificatePem());
        SetEnv("SSL_CERT_DIR", dir, 1);
    }

    public static Task<EwsStandIn> StartAsync(params string[] users) => EwsStandIn.StartAsync(0, 0, users, Hosts);
}
