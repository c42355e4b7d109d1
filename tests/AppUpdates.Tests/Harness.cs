using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Contacts.Core.Accounts;
using IxvaRen;
using IxvaRen.Secrets;
using IxvaRen.UI;
using IxvaRen.Updates;
using Mail.Core;
using Mail.Core.Protocols;

// APPIMAGE, the development switch and the restart path are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateChecks.Tests;

/// <summary>Each program's own App on Avalonia's headless platform, set up afresh for every test.</summary>
public static class Sessions
{
    public static readonly HeadlessUnitTestSession Contacts = HeadlessUnitTestSession.StartNew(typeof(ContactsEntry));
    public static readonly HeadlessUnitTestSession Mail = HeadlessUnitTestSession.StartNew(typeof(MailEntry));

    public static Task Run(string program, Func<Task> body)
        => (program == "Contacts" ? Contacts : Mail).Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    public sealed class ContactsEntry
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<global::Contacts.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public sealed class MailEntry
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<global::Mail.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>
/// One program's main window over a fresh data folder, joined as its App.axaml.cs joins it, with
/// the update service given. Quitting is only noted; automatic checks are off so no check runs
/// behind a test's back.
/// </summary>
public sealed class TestProgram : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("app-updates-").FullName;
    public Window Window { get; }
    public AppUpdates Updates { get; }
    public bool Closed { get; private set; }

    public static UpdateProduct Product(string program) => program == "Contacts" ? ContactsApp.Updates : MailApp.Updates;

    /// <summary>The service as App.axaml.cs makes it: the assembly's version, and the key and feed
    /// from the development settings (CONTACTS_UPDATE_…, MAIL_UPDATE_…).</summary>
    public static UpdateService Service(string program, Assembly assembly)
    {
        var identity = program == "Contacts" ? ContactsApp.Identity : MailApp.Identity;
        AppMode.Initialize(identity, ["--dev"]);
        return AppUpdates.Service(Product(program), assembly, key => AppMode.Setting(identity, assembly, key));
    }

    public TestProgram(string program, UpdateService service)
    {
        if (program == "Contacts")
        {
            var store = new global::Contacts.Core.AppDataStore(DataDir);
            var state = store.Load();
            state.CheckForUpdates = false;
            store.Save(state);
            var window = new global::Contacts.Views.MainWindow();
            var factory = new ContactAccountFactory(new PlatformSecretStore(store.Directory, ContactsApp.Identity),
                CardDavClient.CreateHttpClient("Contacts/tests"));
            var vm = new global::Contacts.ViewModels.MainWindowViewModel(store, factory,
                new global::Contacts.Services.WindowUiServices(window), service, () => Closed = true);
            window.DataContext = vm;
            (Window, Updates) = (window, vm.Updates);
        }
        else
        {
            var store = new global::Mail.Core.AppDataStore(DataDir);
            var state = store.Load();
            state.CheckForUpdates = false;
            store.Save(state);
            var window = new global::Mail.Views.MainWindow();
            var ui = new global::Mail.Services.WindowUiServices(window);
            window.UseServices(ui);
            var factory = new MailAccountFactory(store, new PlatformSecretStore(store.Directory, MailApp.Identity),
                new GraphAuth(store.Directory, ""), new HttpClient());
            var vm = new global::Mail.ViewModels.MainWindowViewModel(store, factory, ui, service, () => Closed = true);
            window.DataContext = vm;
            (Window, Updates) = (window, vm.Updates);
        }
        Window.Show();
    }

    /// <summary>Clicks More and returns the entries of the menu it opens.</summary>
    public List<MenuItem> OpenMore()
    {
        Click(Window.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "More"));
        var menu = (ContextMenu)Window.GetType().GetField("_moreMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window)!;
        var items = menu.Items.OfType<MenuItem>().ToList();
        menu.Close();
        return items;
    }

    /// <summary>The visible buttons of the main window with this label (the status bar's or toolbar's update button).</summary>
    public IEnumerable<Button> Shown(string label)
        => Window.GetLogicalDescendants().OfType<Button>().Where(b => b.Content as string == label && b.IsEffectivelyVisible);

    /// <summary>Clicks the About button in the toolbar.</summary>
    public void ClickAbout()
        => Click(Window.GetLogicalDescendants().OfType<Button>().First(b => (ToolTip.GetTip(b) as string)?.StartsWith("About") == true));

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits for a window over the main window offering the button, clicks it and returns the window's text.</summary>
    public async Task<string> Answer(string button)
    {
        for (var i = 0; i < 400; i++)
        {
            foreach (var dialog in Window.OwnedWindows.ToList())
                if (dialog.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == button) is { } found)
                {
                    var text = string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
                    Click(found);
                    return text;
                }
            await Task.Delay(25);
        }
        throw new TimeoutException("No window offered " + button + ".");
    }

    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), "timed out");
    }

    public void Dispose()
    {
        foreach (var dialog in Window.OwnedWindows.ToList()) dialog.Close();
        Window.Close();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}

/// <summary>
/// A signed feed on 127.0.0.1 offering each program 1.3.0, and an AppImage to replace: the feed
/// address and public key reach the programs as their development settings, APPIMAGE names the
/// AppImage. The new build is a script that writes the arguments it was started with.
/// </summary>
public sealed class Feed : IDisposable
{
    readonly IxvaRen.Tests.FeedServer _server = new();
    public Dictionary<string, byte[]> Files => _server.Files;
    public string Url => _server.Url;
    public string Dir { get; } = Directory.CreateTempSubdirectory("app-updates-feed-").FullName;
    public string AppImage { get; }
    public string Started => Path.Combine(Dir, "started.txt");
    public byte[] OldBuild { get; } = Encoding.UTF8.GetBytes("#!/bin/sh\nexit 0\n");
    public byte[] NewBuild { get; }

    public Feed(string program)
    {
        AppImage = Path.Combine(Dir, program + ".AppImage");
        File.WriteAllBytes(AppImage, OldBuild);
        File.SetUnixFileMode(AppImage, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        NewBuild = Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"$@\" > '{Started}'\n");
        Files[$"/{program}-1.3.0.AppImage"] = NewBuild;
        Files[$"/feed/{program}-appcast-{UpdateService.Runtime()}.xml"] = Encoding.UTF8.GetBytes(
            $"""<?xml version="1.0"?><rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel><item><sparkle:version>1.3.0</sparkle:version><enclosure url="{Url}{program}-1.3.0.AppImage" length="{NewBuild.Length}" sparkle:os="linux" sparkle:signature="{_server.Sign(NewBuild)}" type="application/octet-stream"/></item></channel></rss>""");

        var prefix = program.ToUpperInvariant();
        Environment.SetEnvironmentVariable("APPIMAGE", AppImage);
        Environment.SetEnvironmentVariable(prefix + "_UPDATE_PUBLIC_KEY", _server.PublicKey);
        Environment.SetEnvironmentVariable(prefix + "_UPDATE_BASE_URL", Url + "feed");
    }

    public void Dispose()
    {
        foreach (var name in new[] { "APPIMAGE", "CONTACTS_UPDATE_PUBLIC_KEY", "CONTACTS_UPDATE_BASE_URL", "MAIL_UPDATE_PUBLIC_KEY", "MAIL_UPDATE_BASE_URL" })
            Environment.SetEnvironmentVariable(name, null);
        _server.Dispose();
        Directory.Delete(Dir, true);
    }
}
