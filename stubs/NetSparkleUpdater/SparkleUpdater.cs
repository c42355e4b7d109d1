// Stand-in for the NetSparkleUpdater package, which the package feed here does not serve.
// It holds only the members IxvaRen's Updates/*.cs call: it fetches and parses the appcast,
// keeps the items for this OS newer than the running version and checks downloads with
// Ed25519Checker. It is not NetSparkle and runs no installer.
using System.Net.Http;
using System.Xml.Linq;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

public sealed class SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier) : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(100) };
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    public IUIFactory? UIFactory { get; set; }
    public Configuration Configuration { get; set; } = null!;
    public bool RelaunchAfterUpdate { get; set; }

    /// <summary>Raised when the installer needs the app closed; the stand-in runs no installer, so never raises it.</summary>
#pragma warning disable CS0067
    public event Action? CloseApplication;
#pragma warning restore CS0067

    /// <summary>Reads the appcast and returns its items for this OS that are newer than the installed version, newest first.</summary>
    public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
    {
        List<AppCastItem> items;
        try
        {
            var uri = new Uri(appcastUrl);
            var xml = uri.IsFile ? await File.ReadAllTextAsync(uri.LocalPath) : await Http.GetStringAsync(uri);
            items = Parse(XDocument.Parse(xml));
        }
        catch (Exception)
        {
            return new UpdateInfo(UpdateStatus.CouldNotDetermine, []);
        }
        Configuration.TouchCheckTime();
        var installed = SemVerLike.Parse(Configuration.InstalledVersion);
        var updates = items
            .Where(i => ForThisOs(i.OperatingSystem) && !string.IsNullOrEmpty(i.Version) && !string.IsNullOrEmpty(i.DownloadLink)
                && i.SemVerLikeVersion.CompareTo(installed) > 0)
            .OrderByDescending(i => i.SemVerLikeVersion).ToList();
        if (updates.Count == 0) return new UpdateInfo(UpdateStatus.UpdateNotAvailable, updates);
        if (!ignoreSkippedVersions && updates[0].Version == Configuration.LastVersionSkipped)
            return new UpdateInfo(UpdateStatus.UserSkipped, updates);
        return new UpdateInfo(UpdateStatus.UpdateAvailable, updates);
    }

    /// <summary>Checks the downloaded file again; running a platform installer is beyond this stand-in.</summary>
    public Task InstallUpdate(AppCastItem item, string? installPath = null)
    {
        if (installPath == null || signatureVerifier.VerifySignatureOfFile(item.DownloadSignature ?? "", installPath) == ValidationResult.Invalid)
            throw new InvalidDataException("The update's signature doesn't match.");
        throw new PlatformNotSupportedException("The NetSparkle stand-in runs no installers.");
    }

    public void Dispose() { }

    private static List<AppCastItem> Parse(XDocument doc) =>
        doc.Descendants("item").Select(item =>
        {
            var enclosure = item.Element("enclosure");
            return new AppCastItem
            {
                Version = item.Element(Sparkle + "version")?.Value ?? enclosure?.Attribute(Sparkle + "version")?.Value,
                ReleaseNotesLink = item.Element(Sparkle + "releaseNotesLink")?.Value.Trim(),
                DownloadLink = enclosure?.Attribute("url")?.Value,
                UpdateSize = long.TryParse(enclosure?.Attribute("length")?.Value, out var size) ? size : 0,
                DownloadSignature = (enclosure?.Attribute(Sparkle + "signature") ?? enclosure?.Attribute(Sparkle + "dsaSignature")
                    ?? enclosure?.Attribute(Sparkle + "edSignature"))?.Value,
                OperatingSystem = enclosure?.Attribute(Sparkle + "os")?.Value ?? "windows",
            };
        }).ToList();

    private static bool ForThisOs(string os)
    {
        os = os.ToLowerInvariant();
        return OperatingSystem.IsLinux() ? os.Contains("linux")
            : OperatingSystem.IsMacOS() ? os.Contains("mac") || os.Contains("osx")
            : OperatingSystem.IsWindows() && os.Contains("win");
    }
}

/// <summary>The result of a check: its status and the items newer than the installed version.</summary>
public sealed class UpdateInfo(UpdateStatus status, List<AppCastItem> updates)
{
    public UpdateStatus Status { get; } = status;
    public List<AppCastItem> Updates { get; } = updates;
}

/// <summary>One appcast item; equal items have equal values.</summary>
public sealed record AppCastItem
{
    public string? Version { get; init; }
    public string? ReleaseNotesLink { get; init; }
    public string? DownloadLink { get; init; }
    public long UpdateSize { get; init; }
    public string? DownloadSignature { get; init; }
    public string OperatingSystem { get; init; } = "windows";
    public SemVerLike SemVerLikeVersion => SemVerLike.Parse(Version);
}
