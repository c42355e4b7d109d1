using Avalonia.Controls;
using Avalonia.LogicalTree;
using IxvaRen.UI;

namespace UpdateChecks.Tests;

/// <summary>
/// About and the update check in both programs' windows, as a person uses them: the feed and the
/// files are served on 127.0.0.1, the dialogs are answered by clicking their buttons.
/// </summary>
public sealed class UpdateTests
{
    /// <summary>A release copy: this assembly's version (1.2.0) and the development settings.</summary>
    static TestProgram Release(string program) => new(program, TestProgram.Service(program, typeof(UpdateTests).Assembly));

    [Theory]
    [InlineData("Contacts", "Norridor Contacts", "Simple, focused contacts for iCloud, Google, Microsoft 365, Exchange and CardDAV", "talks only to your contacts servers")]
    [InlineData("Mail", "Cheaha Mail", "Simple, focused email for IMAP, POP3 and Exchange", "pictures from the internet are blocked")]
    public Task AboutShowsTheProductAndOffersTheCheckOnlyToAnAppImage(string program, string name, string tagline, string privacy)
        => Sessions.Run(program, async () =>
        {
            using var feed = new Feed(program);
            using (var copy = Release(program))
            {
                copy.OpenMore().Single(i => i.Header as string == "About " + name).Command!.Execute(null);
                await TestProgram.Until(() => copy.Window.OwnedWindows.Count > 0);
                var about = Assert.Single(copy.Window.OwnedWindows);
                Assert.Equal("About " + name, about.Title);
                var texts = about.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
                Assert.Contains(name, texts);
                Assert.Contains(tagline, texts);
                Assert.Contains(texts, t => t!.Contains(privacy));
                Assert.NotNull(about.GetLogicalDescendants().OfType<Image>().Single().Source);
                Assert.Contains(about.GetLogicalDescendants().OfType<CheckBox>(), c => c.Content as string == "Check automatically");
                await copy.Answer("OK");
                await TestProgram.Until(() => copy.Window.OwnedWindows.Count == 0);
            }

            // A copy not started as an AppImage gets About with OK alone.
            Environment.SetEnvironmentVariable("APPIMAGE", null);
            using (var copy = Release(program))
            {
                copy.ClickAbout();
                await TestProgram.Until(() => copy.Window.OwnedWindows.Count > 0);
                var about = Assert.Single(copy.Window.OwnedWindows);
                Assert.Equal(["OK"], about.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string));
                Assert.Empty(about.GetLogicalDescendants().OfType<CheckBox>());
                about.Close();
            }
        });

    [Theory]
    [InlineData("Contacts")]
    [InlineData("Mail")]
    public Task AnUpdateFoundIsOfferedInTheWindowThenInstalledAndStarted(string program) => Sessions.Run(program, async () =>
    {
        using var feed = new Feed(program);
        using var copy = Release(program);
        copy.ClickAbout();
        await copy.Answer("Check for Updates…");
        Assert.Contains($"{TestProgram.Product(program).Name} 1.3.0 is available (this is 1.2.0)", await copy.Answer("Later"));

        // Declined for now, the update stays on offer beside the status line or toolbar and in More.
        Assert.Single(copy.Shown("Update to 1.3.0"));
        copy.OpenMore().Single(i => i.Header as string == "Update to 1.3.0").Command!.Execute(null);
        await copy.Answer("Install");
        await TestProgram.Until(() => copy.Closed);
        Assert.Equal(feed.NewBuild, File.ReadAllBytes(feed.AppImage));
        Assert.Equal(feed.AppImage, AppUpdates.RestartPath);

        // What Program.Main does once the window has closed: the new AppImage starts with the same arguments.
        AppUpdates.RestartIfUpdated(["--data-dir", copy.DataDir]);
        await TestProgram.Until(() => File.Exists(feed.Started) && File.ReadAllText(feed.Started).Length > 0);
        Assert.Equal("--data-dir " + copy.DataDir, File.ReadAllText(feed.Started).Trim());
    });

    [Theory]
    [InlineData("Mail", "development build", "This is a development build (")]
    [InlineData("Contacts", "no feed", "Checking for updates failed: The update list couldn't be read")]
    [InlineData("Mail", "wrong signature", "Cheaha Mail 1.3.0 wasn't installed: The update's signature doesn't match")]
    public Task ACheckThatCannotInstallSaysWhyAndLeavesTheAppImage(string program, string fault, string expected)
        => Sessions.Run(program, async () =>
        {
            using var feed = new Feed(program);
            if (fault == "no feed")
                feed.Files.Remove(feed.Files.Keys.Single(k => k.EndsWith(".xml")));
            if (fault == "wrong signature")
                feed.Files[$"/{program}-1.3.0.AppImage"] = feed.NewBuild.Select(b => (byte)(b ^ 1)).ToArray();
            // The program's own assembly carries the development version the build gives it.
            var assembly = fault == "development build" ? typeof(global::Mail.App).Assembly : typeof(UpdateTests).Assembly;
            using var copy = new TestProgram(program, TestProgram.Service(program, assembly));

            copy.ClickAbout();
            await copy.Answer("Check for Updates…");
            if (fault == "wrong signature")
                await copy.Answer("Install");
            Assert.Contains(expected, await copy.Answer("OK"));
            Assert.Equal([feed.AppImage], Directory.GetFiles(feed.Dir));
            Assert.Equal(feed.OldBuild, File.ReadAllBytes(feed.AppImage));
            Assert.False(copy.Closed);
            // A refused download leaves the update on offer, to try again.
            Assert.Equal(fault == "wrong signature", copy.Shown("Update to 1.3.0").Any());
        });
}
