using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using NetSparkleUpdater;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace IxvaRen.Updates;

/// <summary>
/// Checks for and applies updates from the app's own website feed. Where the running copy
/// lives decides how that copy updates: an AppImage is replaced in place, a macOS app bundle
/// goes through NetSparkle's installer, and a Windows installer copy runs the downloaded
/// installer. No caller has to write install-specific code. Every download is verified
/// with the public half of the signing key. A copy that can't update itself says why in
/// <see cref="Reason"/>.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateProduct _product;
    private readonly string? _publicKey;
    private readonly UpdateTarget? _target;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <param name="product">The app's identity: its display name, website, release-notes ID and Store listing.</param>
    /// <param name="version">The current version; a second field of 0 marks a development build that doesn't self-update.</param>
    /// <param name="publicKey">The signing key's public half; empty means the build wasn't made to self-update.</param>
    /// <param name="baseUrl">The feed's folder on the app's site; empty leaves this copy without a feed.</param>
    public UpdateService(UpdateProduct product, string version, string? publicKey = "", string? baseUrl = "")
    {
        // When the feed URL is empty, the key is cleared below, so this build reports that it
        // wasn't built to update itself. A Store copy is the exception.
        _product = product;
        Version = version;
        _publicKey = string.IsNullOrEmpty(publicKey) ? null : publicKey;
        var installKind = DetectInstall();
        // An unsupported OS or CPU leaves no target. Kind is then None, so even a Store copy on
        // such a machine gets the "not installed" message.
        _target = installKind == InstallKind.None || Runtime() is not { } runtime
            ? null
            : new UpdateTarget(installKind, runtime,
                string.IsNullOrEmpty(baseUrl) ? "" : AppcastUrl(baseUrl, product.FileName, runtime));
        // Without a feed there is nothing to update from; a Store copy is updated by the Store either way.
        if (string.IsNullOrEmpty(baseUrl) && installKind != InstallKind.Store) _publicKey = null;
        // Reason is fixed at construction. CanUpdate never changes for this instance.
        Reason = WhyNot(product, version, _publicKey, _target?.Kind ?? InstallKind.None);
    }

    /// <param name="target">The copy's install kind, runtime and appcast link, given rather than detected.</param>
    public UpdateService(UpdateProduct product, string version, string? publicKey, UpdateTarget target)
    {
        _product = product;
        Version = version;
        _publicKey = publicKey;
        _target = target;
        Reason = WhyNot(product, version, publicKey, target.Kind);
    }

    public string Version { get; }

    /// <summary>A sentence saying why this copy can't update itself, or null when it can.</summary>
    public string? Reason { get; }
    public bool CanUpdate => Reason == null;
    public InstallKind Kind => _target?.Kind ?? InstallKind.None;

    /// <summary>
    /// The uninstaller the Windows installer leaves in the install folder; finding it tells an
    /// installed copy from a portable one.
    /// </summary>
    public const string WindowsUninstaller = "unins000.exe";

    /// <summary>
    /// Runs the installer silently: no wizard, no message boxes, no restart, and the running
    /// app is closed.
    /// </summary>
    public const string WindowsInstallerArguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";

    /// <summary>This product's Store page.</summary>
    public Uri StoreUri => StorePage(_product.StoreProductId);

    /// <summary>The running AppImage's path, or null when this copy was not started from one.</summary>
    public static string? AppImagePath
    {
        // The environment variable is not enough on its own. The path must also exist, so a stale
        // or inherited variable doesn't make this copy an AppImage.
        get
        {
            var path = Environment.GetEnvironmentVariable("APPIMAGE");
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : path;
        }
    }

    /// <summary>The Store listing's deep link; the downloads-and-updates page when no product ID is given.</summary>
    public static Uri StorePage(string productId) =>
        new(!string.IsNullOrEmpty(productId)
            ? "ms-windows-store://pdp/?productid=" + Uri.EscapeDataString(productId)
            : "ms-windows-store://downloadsandupdates");

    /// <summary>The appcast link for a product file name and runtime in a feed folder.</summary>
    public static string AppcastUrl(string baseUrl, string fileName, string runtime) =>
        $"{baseUrl.TrimEnd('/')}/{fileName}-appcast-{runtime}.xml";

    /// <summary>Why this copy can't update itself; null when it can. Static, so the refusal text is testable without an install to update.</summary>
    public static string? WhyNot(UpdateProduct product, string version, string? publicKey, InstallKind kind)
    {
        var name = product.Name;
        var site = product.Website;
        // Store is checked first, so a Store copy gets the Store message even when it is a
        // development build or has no key.
        if (kind == InstallKind.Store)
            return $"{name} is updated by the Microsoft Store. The Store checks for updates by itself; to look now, open its Downloads page.";
        // The second dot-separated field decides. "1.0.7" and "2.0.0" count as development builds,
        // "1.4.2" doesn't, and "7" has no second field so it passes.
        if (version.Split('.') is { Length: >= 2 } fields && fields[1] == "0")
            return $"This is a development build ({version}), and only releases update themselves. Download a release from {site}.";
        if (publicKey == null)
            return $"This build of {name} ({version}) wasn't built to update itself. Download the latest release from {site}.";
        if (kind == InstallKind.None)
            return OperatingSystem.IsWindows()
                ? $"{name} updates itself when it's installed with its Windows installer from {site}; this copy isn't, so download the installer there."
                : $"{name} updates itself when it's installed from {site}'s DMG or AppImage; this copy isn't, so download the latest release there.";
        return null;
    }

    /// <summary>The OS/arch folder the feed's files for this machine live in; null on platforms IxvaRen doesn't support.</summary>
    public static string? Runtime(
        OSPlatform? platform = null,
        System.Runtime.InteropServices.Architecture? architecture = null)
    {
        // Any platform not listed maps to null, which is why Current falls back to FreeBSD.
        var os = (platform ?? Current()) switch { var p when p == OSPlatform.Windows => "win", var p when p == OSPlatform.OSX => "osx", var p when p == OSPlatform.Linux => "linux", _ => null };
        // Only x64 and arm64 have feeds. x86 or 32-bit Arm yields null.
        var cpu = (architecture ?? RuntimeInformation.OSArchitecture) switch { Architecture.X64 => "x64", Architecture.Arm64 => "arm64", _ => null };
        return os != null && cpu != null ? $"{os}-{cpu}" : null;

        static OSPlatform Current() =>
            OperatingSystem.IsWindows() ? OSPlatform.Windows
            : OperatingSystem.IsMacOS() ? OSPlatform.OSX
            : OperatingSystem.IsLinux() ? OSPlatform.Linux
            : OSPlatform.FreeBSD;
    }

    /// <summary>
    /// What kind of install this copy is, by where it runs from: a Store or installer copy on
    /// Windows, an app bundle outside the sandbox on macOS, an AppImage on Linux.
    /// </summary>
    private static InstallKind DetectInstall()
    {
        if (OperatingSystem.IsWindows())
        {
            // The MSIX check comes before the folder check, so a packaged copy is Store whatever
            // its folder holds.
            if (Packaging.IsMsix) return InstallKind.Store;
            return IsWindowsInstall(AppContext.BaseDirectory) ? InstallKind.WindowsInstaller : InstallKind.None;
        }
        if (OperatingSystem.IsMacOS())
            return Packaging.IsSandboxed || !AppContext.BaseDirectory
                .Contains(".app/Contents/MacOS", StringComparison.Ordinal) ? InstallKind.None : InstallKind.MacApp;
        if (OperatingSystem.IsLinux())
            return AppImagePath == null ? InstallKind.None : InstallKind.AppImage;
        return InstallKind.None;
    }

    /// <summary>
    /// Whether a folder holds an installer copy: only the installer leaves its uninstaller there.
    /// </summary>
    public static bool IsWindowsInstall(string folder) =>
        File.Exists(Path.Combine(folder, WindowsUninstaller));

    /// <summary>
    /// _target is non-null whenever CanUpdate holds, because Kind None makes WhyNot refuse. Callers
    /// reach this only past that check.
    /// </summary>
    private SparkleUpdater Sparkle() => new(_target!.AppcastUrl, new Ed25519Checker(
        SecurityMode.OnlyVerifySoftwareDownloads, _publicKey, null, false, 0))
    {
        UIFactory = null, // no NetSparkle UI
        Configuration = new UpdateConfiguration(new VersionAccessor(Version, _product)),
        RelaunchAfterUpdate = true,
    };

    /// <summary>
    /// The newest version this copy can update to, or null when it's current: reads what
    /// NetSparkle would offer, with skipped versions ignored. The download itself is verified
    /// against the build's public key by DownloadAsync.
    /// </summary>
    /// <exception cref="InvalidOperationException">The update list couldn't be read.</exception>
    public async Task<AvailableUpdate?> CheckAsync()
    {
        if (!CanUpdate) return null;
        using var sparkle = Sparkle();
        var info = await sparkle.CheckForUpdatesQuietly(true);
        switch (info.Status)
        {
            case UpdateStatus.UpdateNotAvailable:
            case UpdateStatus.UserSkipped:
                return null;
            // Any status other than the three handled here is treated as a failure, not as "no
            // update".
            case not UpdateStatus.UpdateAvailable:
                throw new InvalidOperationException("The update list couldn't be read, or its signature didn't check out.");
        }
        // The highest SemVer-like version wins, whatever order the appcast lists items in.
        var item = info.Updates.OrderByDescending(u => u.SemVerLikeVersion).FirstOrDefault();
        return item != null ? new AvailableUpdate(item,
            item.Version ?? "", ReleaseNotesFor(item, _product.ReleaseNotesId)) : null;
    }

    /// <summary>
    /// The item's release-notes link: the appcast element's own link, else
    /// release-notes-&lt;id&gt;.html beside the download; null when neither applies.
    /// </summary>
    public static string? ReleaseNotesFor(AppCastItem item, string? releaseNotesId)
    {
        if (!string.IsNullOrEmpty(item.ReleaseNotesLink)) return item.ReleaseNotesLink;
        if (string.IsNullOrEmpty(releaseNotesId) || item.DownloadLink is not { } link
            || !Uri.TryCreate(link, UriKind.Absolute, out var build)) return null;
        // The relative name replaces the last path segment. ".../1.4.2/setup.exe" with id "x"
        // gives ".../1.4.2/release-notes-x.html".
        return new Uri(build, "release-notes-" + releaseNotesId + ".html").ToString();
    }

    /// <summary>
    /// Downloads an update into the given folder (defaults: next to the running AppImage for
    /// an AppImage copy, a temp folder otherwise), reporting progress 0-100, then verifies it
    /// before returning its path: the size matches the appcast and the signature checks out
    /// against the build's public key. Any of those failing is an exception and the file is
    /// deleted first.
    /// </summary>
    public async Task<string> DownloadAsync(AvailableUpdate update, IProgress<int> progress,
        CancellationToken cancellationToken = default, string? folder = null)
    {
        var item = update.Item;
        // Only https is accepted. Plain http is allowed only to a loopback host.
        var download = Uri.TryCreate(item.DownloadLink, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps
            || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) ? uri
            : throw new InvalidDataException("The update's address isn't https: " + item.DownloadLink);
        var swap = _target?.Kind == InstallKind.AppImage;
        folder ??= swap
            ? Path.GetDirectoryName(AppImagePath) ?? throw new InvalidOperationException("This copy isn't an AppImage.")
            : Path.Combine(Path.GetTempPath(), _product.FileName + "-updates");
        Directory.CreateDirectory(folder);
        // An AppImage update downloads beside the running copy under a hidden name and is then
        // moved onto it; the other kinds keep the published file name.
        var path = Path.Combine(folder, swap
            ? $".{_product.FileName}-{update.Version}.AppImage.download"
            : Path.GetFileName(download.LocalPath));
        try
        {
            using var response = await _http.GetAsync(download, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Content-Length is preferred and the appcast size is the fallback. When neither is
            // positive, no progress is reported.
            var total = response.Content.Headers.ContentLength ?? item.UpdateSize;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The inner block closes the file before Verify reads its size and signature.
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    // Progress is done * 100 / total. For example, 40,000,000 of 80,000,000 bytes
                    // reports 50.
                    if (total > 0) progress.Report((int)(done * 100 / total));
                }
            }
            Verify(update, path);
            return path;
        }
        catch
        {
            // File.Delete doesn't throw when the file was never created, as when the request
            // itself failed.
            File.Delete(path); // never hand back or leave behind a partial or unverified file
            throw;
        }
    }

    private void Verify(AvailableUpdate update, string path)
    {
        var item = update.Item;
        var size = new FileInfo(path).Length;
        // An UpdateSize of 0 means the size is unknown, and only the size check is skipped. A
        // missing signature still fails below.
        if (item.UpdateSize > 0 && size != item.UpdateSize)
            throw new InvalidDataException($"The update is {size:N0} bytes, not the {item.UpdateSize:N0} its list says; it wasn't used.");
        var checker = new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, _publicKey, null, false, 0);
        if (string.IsNullOrEmpty(item.DownloadSignature)
            || checker.VerifySignatureOfFile(item.DownloadSignature, path) != ValidationResult.Valid)
            throw new InvalidDataException("The update's signature doesn't match; it wasn't used.");
    }

    /// <summary>
    /// Installs a downloaded, verified update for the detected install kind: an AppImage is
    /// swapped in place, a macOS app bundle goes through NetSparkle's installer, and a Windows
    /// installer copy runs the downloaded installer silently. close shuts the app down; its
    /// second argument is true after an AppImage swap and false when an installer takes over.
    /// </summary>
    public async Task InstallAsync(AvailableUpdate update, string path, Action<Action?, bool> close)
    {
        switch (_target!.Kind)
        {
            case InstallKind.AppImage:
                ReplaceAppImage(path, AppImagePath ?? throw new InvalidOperationException("This copy isn't an AppImage."));
                close(null, true);
                break;
            case InstallKind.MacApp:
                var sparkle = Sparkle();
                // This is subscribed before InstallUpdate so the close request from NetSparkle
                // isn't missed.
                sparkle.CloseApplication += () => close(null, false);
                await sparkle.InstallUpdate(update.Item, path);
                break;
            case InstallKind.WindowsInstaller:
                // The installer's /CLOSEAPPLICATIONS lets it shut this app down. close is called
                // right after starting it.
                Process.Start(new ProcessStartInfo(path, WindowsInstallerArguments) { UseShellExecute = false });
                close(null, false);
                break;
        }
    }

    /// <summary>
    /// Moves a verified download onto an AppImage. Outside Windows it first gets the old
    /// copy's permissions plus execute bits. It takes paths rather than detecting them, so it
    /// works on any pair of files.
    /// </summary>
    public static void ReplaceAppImage(string downloadPath, string appImage)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(downloadPath, File.GetUnixFileMode(appImage)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        File.Move(downloadPath, appImage, overwrite: true);
    }

    /// <summary>
    /// No state is saved. Because SetVersionToSkip does nothing, no version is ever recorded as
    /// skipped.
    /// </summary>
    private sealed class UpdateConfiguration(IAssemblyAccessor accessor) : Configuration(accessor)
    {
        public override void TouchProfileTime() { } // NetSparkle's saved state isn't written
        public override void TouchCheckTime() { }
        public override void SetVersionToSkip(string version) { }
        public override void Reload() { }
    }

    private sealed class VersionAccessor(string version, UpdateProduct product) : IAssemblyAccessor
    {
        public string AssemblyCompany => product.Company;
        public string AssemblyCopyright => "";
        public string AssemblyDescription => product.Tagline;
        public string AssemblyTitle => product.Name;
        public string AssemblyProduct => product.Name;
        public string AssemblyVersion => version;
    }
}
