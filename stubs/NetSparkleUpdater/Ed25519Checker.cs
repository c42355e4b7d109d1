// Stand-in for the NetSparkleUpdater package, which the package feed here does not serve:
// its Ed25519 check of a downloaded file (pure Ed25519 over the whole file, base64 key and
// signature as NetSparkle writes them), done with BouncyCastle.
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

public sealed class Ed25519Checker : ISignatureVerifier
{
    private readonly SecurityMode _mode;
    private readonly Ed25519PublicKeyParameters? _key;

    public Ed25519Checker(SecurityMode mode, string? publicKey = null, string? publicKeyFile = "NetSparkle_Ed25519.pub",
        bool readFileBeingVerifiedInChunks = false, int chunkSize = 25 * 1024 * 1024)
    {
        _mode = mode;
        if (string.IsNullOrWhiteSpace(publicKey) && publicKeyFile != null && File.Exists(publicKeyFile))
            publicKey = File.ReadAllText(publicKeyFile);
        try
        {
            if (!string.IsNullOrWhiteSpace(publicKey)) _key = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey.Trim()));
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            _key = null; // a malformed key counts as no key
        }
    }

    public ValidationResult VerifySignatureOfFile(string signature, string binaryPath)
    {
        if (_mode == SecurityMode.Unsafe) return ValidationResult.Unchecked;
        if (_key == null || string.IsNullOrWhiteSpace(signature))
            return _mode == SecurityMode.Strict ? ValidationResult.Invalid : ValidationResult.Unchecked;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return ValidationResult.Invalid; }
        var signer = new Ed25519Signer();
        signer.Init(false, _key);
        using (var file = File.OpenRead(binaryPath))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = file.Read(buffer, 0, buffer.Length)) > 0) signer.BlockUpdate(buffer, 0, read);
        }
        return bytes.Length == Ed25519PublicKeyParameters.KeySize * 2 && signer.VerifySignature(bytes)
            ? ValidationResult.Valid : ValidationResult.Invalid;
    }
}
