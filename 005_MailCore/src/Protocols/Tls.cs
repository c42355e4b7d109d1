using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MailKit;

namespace Mail.Core.Protocols;

/// <summary>
/// Certificate checking for every mail connection: revocation is checked, and a certificate
/// with chain errors is accepted only when the sole problem is that its revocation status
/// could not be determined.
/// </summary>
internal static class Tls
{
    public static T Checked<T>(T client) where T : IMailService
    {
        // Revocation is checked online; Accepts then decides which results are tolerated.
        client.CheckCertificateRevocation = true;
        client.ServerCertificateValidationCallback = Validate;
        return client;
    }

    // CAs with no reachable responder return "unknown" or "offline" rather than
    // "revoked", and refusing those would refuse a great many real servers.
    private static bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        => Accepts(errors, chain?.ChainStatus.Select(s => s.Status) ?? []);

    internal static bool Accepts(SslPolicyErrors errors, IEnumerable<X509ChainStatusFlags> chainStatus)
    {
        if (errors == SslPolicyErrors.None)
            return true;

        // Any other error, alone or combined with chain errors, is refused.
        if (errors != SslPolicyErrors.RemoteCertificateChainErrors)
            return false;   // a name mismatch or no certificate at all is always a refusal

        var flags = chainStatus.ToList();
        // An empty status list is refused, since it gives nothing to show that the only problem
        // was revocation.
        return flags.Count > 0 && flags.All(s => s is X509ChainStatusFlags.NoError
                                                  or X509ChainStatusFlags.RevocationStatusUnknown
                                                  or X509ChainStatusFlags.OfflineRevocation);
    }
}
