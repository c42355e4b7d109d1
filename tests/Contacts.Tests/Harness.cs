/*
 * Runs tests on the program's own App under Avalonia's headless platform, answers its dialogs from
 * queues, and builds a throwaway data folder with the store, secret store and account factory the
 * main view model is built over. A test usually creates a DataFolder, seeds cards with SeedLocal,
 * opens a MainWindowViewModel over a ScriptedUi and runs its body inside TestApp.Run, so the body
 * executes on the session's UI thread. ScriptedUi keeps every question asked, every link opened
 * and the last exported text, so tests can assert on them afterwards.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Headless;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Services;
using Contacts.ViewModels;
using IxvaRen.Secrets;

namespace Contacts.Tests;

/// <summary>The program's own App (theme, resources, styles) on Avalonia's headless platform.</summary>
public static class TestApp
{
    /// <summary>
    /// With UseHeadlessDrawing off, Skia does the real drawing, so layout and text measuring behave
    /// as in the running program.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Started by the static initializer the first time TestApp is used; every Run dispatches into
    /// this one session, so all tests share one application instance.
    /// </summary>
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    /// <summary>Runs a test body on the UI thread of the headless session.</summary>
    public static Task Run(Func<Task> body) => Session.Dispatch(async () =>
    {
        await body();
        // The bool is never read; returning a value makes the lambda produce a Task<bool>, and
        // Run's task completes only when the awaited body has finished.
        return true;
    }, CancellationToken.None);
}

/// <summary>Answers the view model's questions from a script instead of dialogs: each question takes
/// the next queued answer (or the first button), each prompt the next queued text.</summary>
public sealed class ScriptedUi : IUiServices
{
    /// <summary>
    /// AskAsync takes answers in order; when the queue is empty it answers with the first button
    /// offered.
    /// </summary>
    public Queue<string?> Answers { get; } = new();
    /// <summary>
    /// PromptAsync takes texts in order; when the queue is empty it returns the prompt's initial
    /// text unchanged.
    /// </summary>
    public Queue<string?> Prompts { get; } = new();
    /// <summary>
    /// Title and message are joined by a newline, so a test can match a title with StartsWith or a
    /// message line with "\n…".
    /// </summary>
    public List<string> Asked { get; } = [];
    public List<Uri> Opened { get; } = [];
    public string? Image { get; set; }
    /// <summary>
    /// When left null, EditAccountAsync answers false, as if the editor were cancelled.
    /// </summary>
    public Func<AccountEditorViewModel, Task<bool>>? EditAccount { get; set; }
    public Func<SmartGroupEditorViewModel, bool>? EditSmartGroup { get; set; }
    /// <summary>
    /// Holds the text of the most recent export; only SaveVCardAsync sets it.
    /// </summary>
    public string? Saved { get; private set; }

    public Task<string> AskAsync(string title, string message, params string[] buttons)
    {
        Asked.Add(title + "\n" + message);
        return Task.FromResult(Answers.Count > 0 ? Answers.Dequeue()! : buttons[0]);
    }

    public Task<string> PromptAsync(string title, string message, string initial, string okLabel)
        => Task.FromResult(Prompts.Count > 0 ? Prompts.Dequeue()! : initial);

    /// <summary>
    /// Returns the preselected book unchanged.
    /// </summary>
    public Task<BookViewModel?> ChooseBookAsync(string title, string message, IReadOnlyList<BookViewModel> books, BookViewModel? selected, string okLabel)
        => Task.FromResult(selected);

    public Task<IReadOnlyList<string>> PickVCardFilesAsync() => Task.FromResult<IReadOnlyList<string>>([]);
    public Task<bool> SaveVCardAsync(string suggestedName, string text)
    {
        Saved = text;
        return Task.FromResult(true);
    }
    public Task<string> PickImageAsync() => Task.FromResult(Image!);
    public Task<bool> EditAccountAsync(AccountEditorViewModel editor) => EditAccount?.Invoke(editor) ?? Task.FromResult(false);
    public Task<bool> EditSmartGroupAsync(SmartGroupEditorViewModel editor) => Task.FromResult(EditSmartGroup?.Invoke(editor) ?? false);
    public Task ShowSettingsAsync(SettingsViewModel settings) => Task.CompletedTask;
    public bool IsDarkTheme => false;

    public Task OpenUrlAsync(Uri uri)
    {
        Opened.Add(uri);
        return Task.CompletedTask;
    }
}

/// <summary>A fresh data folder and the parts App.axaml.cs joins over it.</summary>
public sealed class DataFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the temp path, named with a GUID in "N" form (32 hex
    /// digits).
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "contacts-tests-" + Guid.NewGuid().ToString("N"));
    public AppDataStore Store { get; }
    public PlatformSecretStore Secrets { get; }
    public ContactAccountFactory Factory { get; }

    public DataFolder()
    {
        Store = new AppDataStore(Directory);
        // The secret store is placed in the store's directory, and the factory is built on those
        // secrets, so this order is required.
        Secrets = new PlatformSecretStore(Store.Directory, ContactsApp.Identity);
        Factory = new ContactAccountFactory(Secrets, CardDavClient.CreateHttpClient("Contacts/tests"));
    }

    /// <summary>Puts cards into the local account's book before the program opens the folder.</summary>
    public void SeedLocal(params string[] vcfs)
    {
        AppState state = Store.Load();
        // Saving what Load returned writes the state to disk, and its first account then receives
        // the seeded book.
        Store.Save(state);
        AddressBookInfo book = new() { Name = "Contacts", IsDefault = true };
        foreach (string vcf in vcfs)
            book.Cards.Add(new StoredCard { Href = Guid.NewGuid().ToString("N") + ".vcf", ETag = "1", Vcf = vcf });
        Store.SaveAccount(state.Accounts[0].Id, new AccountData { Books = [book] });
    }

    /// <summary>
    /// The returned view model has loaded nothing yet; callers await StartAsync before they use it.
    /// </summary>
    public MainWindowViewModel Open(IUiServices ui) => new(Store, Factory, ui);

    public void Dispose()
    {
        // Only IOException is swallowed; other failures to delete propagate out of Dispose.
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a vCard 3.0 with CRLF line ends and a random UID, so cards with equal names stay
    /// distinct; Card("Ada", "Lovelace", "TEL:111") yields N:Lovelace;Ada;;;, FN:Ada Lovelace and a
    /// TEL:111 line.
    /// </summary>
    public static string Card(string first, string last, params string[] lines)
        => "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:" + Guid.NewGuid() + "\r\nN:" + last + ";" + first + ";;;\r\nFN:" + first + " " + last + "\r\n"
           + string.Concat(lines.Select(l => l + "\r\n")) + "END:VCARD\r\n";
}
