/*
 * Tests UpdateService and AppUpdates against a FeedServer on loopback that serves a signed appcast
 * and the release files. The constructor writes an old AppImage into a temp folder, points
 * APPIMAGE at it and publishes a feed with three items. Each test builds a service for some
 * installed version, then checks what is installed, what is reported and what is left on disk.
 * Dispose clears APPIMAGE and removes the folder.
 */
using System.Text;
using IxvaRen.UI;
using IxvaRen.Updates;
using Xunit;

namespace IxvaRen.Tests;

/// <summary>
/// An AppImage copy checking its feed and installing from it, with the feed and the files
/// served on 127.0.0.1 by the test. The tests share the process-wide APPIMAGE variable, so
/// they stay in this one class.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    static readonly UpdateProduct Product = new("Contacts", "Contacts", "https://example.invalid");
    /// <summary>
    /// The two builds differ in length and content, so the tests can tell which one ended up at the
    /// AppImage path.
    /// </summary>
    static readonly byte[] OldBuild = Encoding.UTF8.GetBytes("old AppImage");
    static readonly byte[] NewBuild = Encoding.UTF8.GetBytes("new AppImage, release 1.5.0");

    readonly string _dir = Directory.CreateTempSubdirectory("ixvaren-update").FullName;
    readonly string _appImage;
    readonly FeedServer _server = new();

    public UpdateTests()
    {
        _appImage = Path.Combine(_dir, "Contacts.AppImage");
        File.WriteAllBytes(_appImage, OldBuild);
        Environment.SetEnvironmentVariable("APPIMAGE", _appImage);
        // The newest item is for Windows (no os attribute), so 1.5.0 is the one for this copy.
        var item = (string version, string os, byte[] file) =>
            $"""<item><sparkle:version>{version}</sparkle:version><enclosure url="{_server.Url}Contacts-{version}.AppImage" length="{file.Length}" {os} sparkle:signature="{_server.Sign(file)}" type="application/octet-stream"/></item>""";
        // The feed path is built with UpdateService.Runtime(), so it follows the runtime the tests
        // run on.
        _server.Files["/feed/" + $"Contacts-appcast-{UpdateService.Runtime()}.xml"] = Encoding.UTF8.GetBytes(
            """<?xml version="1.0"?><rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>"""
            + item("1.3.0", "sparkle:os=\"linux\"", OldBuild) + item("1.6.0", "", NewBuild)
            + item("1.5.0", "sparkle:os=\"linux\"", NewBuild) + "</channel></rss>");
        // Only the 1.5.0 file is served; 1.3.0 and 1.6.0 would get a 404, so choosing either would
        // fail the download.
        _server.Files["/Contacts-1.5.0.AppImage"] = NewBuild;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APPIMAGE", null);
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// An empty key is not null, so key: "" passes through and the service gets an empty key, while
    /// null takes the server's real public key.
    /// </summary>
    UpdateService Service(string version = "1.4.2", string? key = null) =>
        new(Product, version, key ?? _server.PublicKey, _server.Url + "feed");

    /// <summary>
    /// The prompt records each message in said and always answers with the first button, which
    /// accepts an offered update; close records that the app was asked to close.
    /// </summary>
    static AppUpdates Updates(UpdateService service, List<string> said, Action? close = null) =>
        new(service, Product, () => false, _ => { },
            (_, message, buttons) => { said.Add(message); return Task.FromResult<string?>(buttons[0]); },
            _ => { }, close ?? (() => { }));

    [Fact]
    public async Task AnAppImageCopyInstallsTheNewerSignedRelease()
    {
        var said = new List<string>();
        var closed = false;
        await Updates(Service(), said, () => closed = true).CheckNowAsync();

        // Exactly one prompt was shown, and it offered 1.5.0 to the installed 1.4.2.
        Assert.StartsWith("Contacts 1.5.0 is available (this is 1.4.2)", Assert.Single(said));
        Assert.Equal(NewBuild, File.ReadAllBytes(_appImage));
        // The replaced file must be executable by the user, and RestartPath must point at it so
        // the app relaunches from the same path.
        Assert.True(File.GetUnixFileMode(_appImage).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal(_appImage, AppUpdates.RestartPath);
        Assert.True(closed);
    }

    [Theory]
    [InlineData("tampered", "signature doesn't match")]
    [InlineData("longer", "bytes, not the")]
    public async Task AFileThatDoesNotMatchTheFeedIsRefusedAndRemoved(string fault, string reason)
    {
        var service = Service();
        // The check runs before the file is swapped, so the feed's length and signature still
        // describe NewBuild.
        var update = Assert.IsType<AvailableUpdate>(await service.CheckAsync());
        // Flipping the low bit of every byte keeps the length but breaks the signature; appending
        // one zero byte changes the length.
        _server.Files["/Contacts-1.5.0.AppImage"] = fault == "tampered"
            ? NewBuild.Select(b => (byte)(b ^ 1)).ToArray()
            : [.. NewBuild, 0];

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update, new Progress<int>()));
        Assert.Contains(reason, error.Message);
        // After the refused download the folder holds only the original AppImage, unchanged.
        Assert.Equal([_appImage], Directory.GetFiles(_dir));
        Assert.Equal(OldBuild, File.ReadAllBytes(_appImage));
    }

    [Theory]
    [InlineData("1.0.7", true, "This is a development build (1.0.7)")]
    [InlineData("1.4.2", false, "wasn't built to update itself")]
    [InlineData("1.5.0", true, "Contacts 1.5.0 is the latest release.")]
    public async Task ACopyWithNothingToInstallSaysWhy(string version, bool withKey, string expected)
    {
        var said = new List<string>();
        // Traced: 1.0.7 is reported as a development build, 1.4.2 with an empty key as not built
        // to update itself, and 1.5.0 as the latest, since it is the newest item for this OS.
        await Updates(Service(version, withKey ? null : ""), said).CheckNowAsync();

        Assert.Contains(expected, Assert.Single(said));
        // None of these cases touches the installed file.
        Assert.Equal(OldBuild, File.ReadAllBytes(_appImage));
    }
}
