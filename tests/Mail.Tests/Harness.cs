using Avalonia;
using Avalonia.Headless;
using IxvaRen.Secrets;
using IxvaRen.SignIn;
using Mail.Core;
using Mail.Core.Protocols;
using Mail.Services;
using Mail.ViewModels;
using MimeKit;
using Xunit;

namespace Mail.Tests;

/// <summary>The program's App on Avalonia's headless platform: one UI thread for every test.</summary>
public sealed class AppSession : IDisposable
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    readonly HeadlessUnitTestSession _session = HeadlessUnitTestSession.StartNew(typeof(AppSession));

    public Task Run(Func<Task> test) => _session.Dispatch(async () =>
    {
        await test();
        return true;
    }, CancellationToken.None);

    public void Dispose() => _session.Dispose();
}

/// <summary>Tests share the servers' mailboxes and the one UI thread, so they run one after another.</summary>
[CollectionDefinition("mail", DisableParallelization = true)]
public sealed class MailCollection : ICollectionFixture<AppSession>;

/// <summary>The dialogs and windows, answered the way a person would.</summary>
sealed class TestUi : IUiServices
{
    public string? Answer;
    public List<string> Asked { get; } = [];
    public List<ComposeViewModel> Composes { get; } = [];
    public List<MessageFileViewModel> Files { get; } = [];
    public List<byte[]> Saved { get; } = [];
    /// <summary>The account the editor is filled in with, as a person would type it.</summary>
    public string User = "alice", Password = "alicepw";
    public AccountKind Kind = AccountKind.Imap;
    public string EwsUrl = string.Empty;
    /// <summary>"google" or "microsoft": sign in with that provider instead of the password.</summary>
    public string SignIn = string.Empty;

    public Task<string> AskAsync(string title, string message, params string[] buttons)
    {
        Asked.Add(title);
        return Task.FromResult(Answer ?? buttons[0]);
    }

    public Task<IReadOnlyList<string>> PickFilesAsync() => Task.FromResult<IReadOnlyList<string>>([]);

    public async Task SaveAttachmentAsync(AttachmentInfo attachment)
    {
        using var stream = new MemoryStream();
        await attachment.SaveAsync(stream);
        Saved.Add(stream.ToArray());
    }

    public Task OpenAttachmentAsync(AttachmentInfo attachment) => Task.CompletedTask;
    public Task OpenUrlAsync(Uri uri) => Task.CompletedTask;

    public void ShowCompose(ComposeViewModel compose)
    {
        compose.Close = () => { };
        Composes.Add(compose);
    }

    public void ShowMessageFile(MessageFileViewModel message) => Files.Add(message);

    public async Task<bool> EditAccountAsync(AccountEditorViewModel editor)
    {
        bool closed = false;
        editor.Close = saved => closed = saved;
        editor.Kind = Kind;
        editor.EmailAddress = User + "@localhost";
        editor.Password = Password;
        editor.IsGoogleSignIn = SignIn == "google";
        editor.IsMicrosoftSignIn = SignIn == "microsoft";
        if (SignIn.Length > 0) (editor.OAuthClientId, editor.OAuthClientSecret) = ("dev", "devsecret");
        editor.IncomingHost = "127.0.0.1";
        editor.IncomingPort = Kind == AccountKind.Pop3 ? "10110" : "10143";
        editor.IncomingSecurity = SecurityOption.For(ConnectionSecurity.None);
        editor.IncomingUserName = User;
        editor.OutgoingHost = "127.0.0.1";
        editor.OutgoingPort = "10025";
        editor.OutgoingSecurity = SecurityOption.For(ConnectionSecurity.None);
        editor.EwsUrl = EwsUrl;
        if (Kind == AccountKind.ExchangeOnline) editor.GraphClientId = Graph.Tests.StandIns.ClientId;
        await editor.SaveCommand.ExecuteAsync(null);
        LastEditor = editor;
        return closed;
    }

    public AccountEditorViewModel? LastEditor;
    public Task ShowSettingsAsync(SettingsViewModel settings) => Task.CompletedTask;
    public bool IsDarkTheme => false;
}

/// <summary>The main view model joined as App joins it, on a fresh data folder.</summary>
sealed class TestProgram : IAsyncDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("mail-app-").FullName;
    public TestUi Ui { get; } = new();
    public MainWindowViewModel Vm { get; private set; }

    readonly OAuthService? _oauth;

    public TestProgram(OAuthService? oauth = null)
    {
        _oauth = oauth;
        Vm = Start();
    }

    public MainWindowViewModel Start()
    {
        var store = new AppDataStore(DataDir);
        var secrets = new PlatformSecretStore(store.Directory, MailApp.Identity);
        var factory = new MailAccountFactory(store, secrets, new GraphAuth(store.Directory, ""), new HttpClient(), _oauth);
        return Vm = new MainWindowViewModel(store, factory, Ui);
    }

    /// <summary>Closes the accounts' connections, as quitting does; dovecot allows a user only a few.</summary>
    public async ValueTask DisposeAsync()
    {
        Vm.Shutdown();
        await Task.Delay(100);
    }

    public static string Tag() => Guid.NewGuid().ToString("N")[..12];

    public static void Seed(string user, params MimeMessage[] messages)
    {
        Mail.Core.Tests.Servers.Seed(user, messages);
        // Dovecot notices new files by the folder's time, in whole seconds.
        Thread.Sleep(1100);
    }

    public static MimeMessage Message(string subject, bool attachment = false)
    {
        var body = new BodyBuilder
        {
            TextBody = "Hello from the tests.",
            HtmlBody = "<p>Hello <b>there</b></p><img src=\"https://example.com/track.png\">",
        };
        if (attachment) body.Attachments.Add("notes.txt", "some notes"u8.ToArray(), new ContentType("text", "plain"));
        var m = new MimeMessage { Subject = subject, Body = body.ToMessageBody(), Date = DateTimeOffset.Now };
        m.From.Add(new MailboxAddress("Carol", "carol@example.org"));
        m.To.Add(new MailboxAddress("Alice", "alice@localhost"));
        return m;
    }

    public async Task<AccountViewModel> AddAccountAsync(string user = "alice", AccountKind kind = AccountKind.Imap)
    {
        Ui.User = user;
        Ui.Password = user + "pw";
        Ui.Kind = kind;
        await Vm.AddAccountCommand.ExecuteAsync(null);
        return Vm.Accounts.Last();
    }

    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), "timed out");
    }

    /// <summary>Selects a mailbox of the account and waits for its list.</summary>
    public async Task OpenAsync(AccountViewModel account, FolderRole role)
    {
        Vm.SelectedMailbox = Vm.Mailboxes.First(n => n.Account == account && n.Folder?.Role == role);
        await Until(() => !Vm.IsLoadingList);
    }

    /// <summary>Checks for new mail and returns the listed message with the subject.</summary>
    public async Task<MessageItemViewModel> FindAsync(string subject)
    {
        await Vm.GetMailCommand.ExecuteAsync(null);
        return Vm.Messages.First(m => m.Subject == subject);
    }

    /// <summary>Selects one message and waits for the reader.</summary>
    public async Task ReadAsync(MessageItemViewModel item)
    {
        Vm.SetSelection([item]);
        await Until(() => !Vm.Reader.IsLoading && (Vm.Reader.Html is not null || Vm.Reader.HasError));
    }
}
