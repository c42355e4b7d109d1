using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Mail.Core;
using Mail.Core.Protocols;
using Mail.Services;
using Mail.ViewModels;
using IxvaRen.Secrets;
using IxvaRen.SignIn;
using Mail.Views;
using System.Net.Http;
using IxvaRen.UI;

namespace Mail;

public class App : Avalonia.Application
{
    private MainWindowViewModel? _vm;
    private OpenRequests? _openRequests;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Client credentials for the sites supported without any configuration. Only providers with
    /// built-in credentials appear.
    /// </summary>
    private static Dictionary<string, OAuthClient> BuiltInOAuthClients()
    {
        var clients = new Dictionary<string, OAuthClient>();
        // Google appears only when its client id is set; the secret may still be null.
        if (Metadata("GoogleClientId") is { } googleId)
            clients[MailOAuthProvider.Google.Id] = new OAuthClient(googleId, Metadata("GoogleClientSecret"));
        return clients;
    }

    /// <summary>
    /// A build-time setting of the app, or null if it is not set.
    /// </summary>
    private static string? Metadata(string key) => IxvaRen.AppMode.Setting(MailApp.Identity, typeof(App).Assembly, key);

    /// <summary>
    /// The value of <c>--data-dir</c>, if given: the local data goes there instead of the default place.
    /// </summary>
    internal static string? DataDirectory(string[] args)
    {
        // A missing args array counts as empty; a trailing --data-dir with no value yields null.
        int index = Array.IndexOf(args ?? [], "--data-dir");
        return index >= 0 && index + 1 < args!.Length ? args[index + 1] : null;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            IxvaRen.AppMode.Initialize(MailApp.Identity, desktop.Args);
            // The data folder is resolved from the same --data-dir rule that Program.Main uses for
            // the single-instance hand-off, so both agree on where the running copy lives.
            AppDataStore appData = new(DataDirectory(desktop.Args ?? []));
            PlatformSecretStore secrets = new(appData.Directory, MailApp.Identity);
            string version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0";
            HttpClient httpClient = new();
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mail/" + version);
            MainWindow window = new();
            OAuthService oauthService = new(httpClient, async uri =>
            {
                if (!await window.Launcher.LaunchUriAsync(uri))
                    throw new IxvaRen.AppException("Mail couldn't open your web browser to sign in.");
            }, BuiltInOAuthClients(), MailApp.Identity);
            // With no build-time Microsoft client id, an empty string is passed rather than null.
            GraphAuth graph = new(appData.Directory, Metadata("MicrosoftClientId") ?? "");
            MailAccountFactory accountFactory = new(appData, secrets, graph, httpClient, oauthService);
            WindowUiServices uiServices = new(window);
            window.UseServices(uiServices);
            _vm = new MainWindowViewModel(appData, accountFactory, uiServices,
                                          AppUpdates.Service(MailApp.Updates, typeof(App).Assembly, Metadata),
                                          () =>
                                          {
                                              // An explicit quit saves before calling Shutdown.
                                              _vm?.SaveNow();
                                              desktop.Shutdown();
                                          });
            window.DataContext = _vm;
            desktop.MainWindow = window;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.ShutdownRequested += (_, _) => _vm.SaveNow();
            desktop.Exit += (_, _) =>
            {
                _vm.Shutdown();
                WindowUiServices.CleanTemp();
            };
            // .eml files and mailto: links from the first launch's command line, and those
            // forwarded later by second copies, all go to OpenFilesAsync.
            _openRequests = OpenRequests.Start(this, MailApp.Identity, appData.Directory, window,
                                               desktop.Args ?? [], _vm.OpenFilesAsync);
            desktop.Exit += (_, _) => _openRequests?.Dispose();
            // A theme switch redraws the open message for the new colours.
            ActualThemeVariantChanged += async (_, _) => await _vm.RerenderAsync();
            // Start-up work waits until the window is shown, so the dialogs it may need have a
            // visible owner.
            window.Opened += async (_, _) => await _vm.StartAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnAboutClicked(object sender, EventArgs e)
    {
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
