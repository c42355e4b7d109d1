using Contacts.ViewModels;

namespace Contacts.Services;

/// <summary>
/// What the app asks of the host: dialogs and file pickers.
/// </summary>
public interface IUiServices
{
    /// <summary>Asks a question with the given buttons and returns the answer.</summary>
    Task<string> AskAsync(string title, string message, params string[] buttons);

    /// <summary>Single-line prompt.</summary>
    Task<string> PromptAsync(string title, string message, string initial, string okLabel);

    /// <summary>
    /// Returns null when no book comes back, so callers must handle that case before using the
    /// result.
    /// </summary>
    Task<BookViewModel?> ChooseBookAsync(string title, string message, IReadOnlyList<BookViewModel> books, BookViewModel? selected, string okLabel);

    /// <summary>Open .vcf files.</summary>
    Task<IReadOnlyList<string>> PickVCardFilesAsync();
    /// <summary>
    /// The bool reports whether the text was written, so callers can tell a save from a cancelled
    /// dialog.
    /// </summary>
    Task<bool> SaveVCardAsync(string suggestedName, string text);
    Task<string> PickImageAsync();
    Task<bool> EditAccountAsync(AccountEditorViewModel editor);
    Task<bool> EditSmartGroupAsync(SmartGroupEditorViewModel editor);
    Task ShowSettingsAsync(SettingsViewModel settings);

    /// <summary>
    /// This is read as a property, so it reflects the host's theme at the time it is read rather
    /// than notifying on change.
    /// </summary>
    bool IsDarkTheme { get; }

    /// <summary>Open a URL in the default browser.</summary>
    Task OpenUrlAsync(Uri uri);
}
