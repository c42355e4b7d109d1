/*
 * Builds the desktop app's services once the framework is ready and hands them to the main view
 * model: a local data store, a secret store, a shared HTTP client, OAuth and Microsoft sign-in,
 * and an account factory. Window and lifetime events are then wired to the view model. Quitting
 * saves first, on ShutdownRequested; Exit then shuts the view model down and disposes the
 * open-request listener, in the order they were subscribed. The menu handlers reach the window or
 * the view model through the lifetime.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Services;
using Contacts.ViewModels;
using IxvaRen.Secrets;
using IxvaRen.SignIn;
using Contacts.Views;
using System.Net.Http;
using IxvaRen.UI;

namespace Contacts;

public class App : Avalonia.Application
{
    /// <summary>
    /// Set only under a classic desktop lifetime and stays null otherwise, which is why the
    /// settings handler uses a null check.
    /// </summary>
    private MainWindowViewModel? _vm;
    /// <summary>
    /// Kept in a field so the Exit handler can dispose it.
    /// </summary>
    private OpenRequests? _openRequests;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Client credentials for the sites supported without any configuration. Only providers with
    /// built-in credentials appear.
    /// </summary>
    private static Dictionary<string, OAuthClient> BuiltInOAuthClients()
    {
        var clients = new Dictionary<string, OAuthClient>();
        // Google is added only when a GoogleClientId setting exists, and its secret may be null;
        // with no settings at all the dictionary is empty.
        if (Metadata("GoogleClientId") is { } googleId)
            clients[SignInProviders.Google.Id] = new OAuthClient(googleId, Metadata("GoogleClientSecret"));
        return clients;
    }

    /// <summary>
    /// A build-time setting of the app, or null if it is not set.
    /// </summary>
    private static string? Metadata(string key) => IxvaRen.AppMode.Setting(ContactsApp.Identity, typeof(App).Assembly, key);

    /// <summary>
    /// The value of <c>--data-dir</c>, if given: the local data goes there instead of the default place.
    /// </summary>
    internal static string? DataDirectory(string[] args)
    {
        // Null args count as empty, giving -1. With ["--data-dir", "/x"] the result is "/x"; with
        // ["--data-dir"] alone, 0 + 1 is not below 1, so the result is null.
        int index = Array.IndexOf(args ?? [], "--data-dir");
        // A non-negative index means args was non-null, which is what the null-forgiving operator
        // relies on.
        return index >= 0 && index + 1 < args!.Length ? args[index + 1] : null;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            IxvaRen.AppMode.Initialize(ContactsApp.Identity, desktop.Args);
            AppDataStore appData = new(DataDirectory(desktop.Args));
            PlatformSecretStore secrets = new(appData.Directory, ContactsApp.Identity);
            // Three version parts, such as "2.1.0", or "1.0" when the assembly has no version,
            // give a client name like "Contacts/2.1.0".
            string version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0";
            HttpClient httpClient = CardDavClient.CreateHttpClient("Contacts/" + version);
            MainWindow window = new();
            OAuthService oauthService = new(httpClient, async uri =>
            {
                // A false result from the launcher becomes an AppException carrying a message the
                // user can read.
                if (!await window.Launcher.LaunchUriAsync(uri))
                    throw new IxvaRen.AppException("Contacts couldn't open your web browser to sign in.");
            }, BuiltInOAuthClients(), ContactsApp.Identity);
            // An empty client id is passed when the MicrosoftClientId setting is absent.
            MicrosoftAuth microsoft = new(appData.Directory, Metadata("MicrosoftClientId") ?? "");
            ContactAccountFactory accountFactory = new(secrets, httpClient, oauthService, microsoft);
            WindowUiServices uiServices = new(window);
            _vm = new MainWindowViewModel(appData, accountFactory, uiServices,
                                          AppUpdates.Service(ContactsApp.Updates, typeof(App).Assembly, Metadata),
                                          () =>
                                          {
                                              _vm?.SaveNow();
                                              desktop.Shutdown();
                                          });
            window.DataContext = _vm;
            desktop.MainWindow = window;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.ShutdownRequested += (_, _) => _vm.SaveNow();
            desktop.Exit += (_, _) => _vm.Shutdown();
            _openRequests = OpenRequests.Start(this, ContactsApp.Identity, appData.Directory, window,
                                               desktop.Args ?? [], _vm.OpenFilesAsync);
            desktop.Exit += (_, _) => _openRequests?.Dispose();
            // Starting the view model waits until the window has opened.
            window.Opened += async (_, _) => await _vm.StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnAboutClicked(object sender, EventArgs e)
    {
        // About is shown only when the main window is a MainWindow.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow is MainWindow win)
        {
            win.ShowAbout();
        }
    }

    private void OnSettingsClicked(object sender, EventArgs e)
    {
        _vm?.OpenSettingsCommand.Execute(null);
    }
}
