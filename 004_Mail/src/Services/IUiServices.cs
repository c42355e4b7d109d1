using System.Collections.Generic;
using System.Threading.Tasks;
using Mail.Core;
using Mail.ViewModels;

namespace Mail.Services;

/// <summary>
/// Platform UI surface used by the ViewModels: native dialogs, file pickers, and windows.
/// </summary>
public interface IUiServices
{
    /// <summary>
    /// Resolves to the label of the button the user chose, so callers compare against one of the
    /// strings they passed in buttons.
    /// </summary>
    Task<string> AskAsync(string title, string message, params string[] buttons);
    Task<IReadOnlyList<string>> PickFilesAsync();
    Task SaveAttachmentAsync(AttachmentInfo attachment);
    Task OpenAttachmentAsync(AttachmentInfo attachment);
    Task OpenUrlAsync(System.Uri uri);

    void ShowCompose(ComposeViewModel compose);
    void ShowMessageFile(MessageFileViewModel message);
    /// <summary>
    /// The bool reports whether the account editor was confirmed, letting the caller keep or drop
    /// the edits.
    /// </summary>
    Task<bool> EditAccountAsync(AccountEditorViewModel editor);
    Task ShowSettingsAsync(SettingsViewModel settings);
    bool IsDarkTheme { get; }
}
