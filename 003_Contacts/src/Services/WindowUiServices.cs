/*
 * Implements the application's UI service interface on top of Avalonia windows. It covers message,
 * prompt and book-choice dialogs, file pickers for importing vCards, exporting one and choosing a
 * picture, modal editor windows, and URL launching. Most calls parent their dialog to whichever
 * desktop window is active, found by ActiveWindow, and fall back to the window given to the
 * constructor. Settings and URL launching always use that constructor window. Picker results are
 * reduced to local paths, and each returned storage file is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using IxvaRen.UI;
using Contacts.ViewModels;
using Contacts.Views;

namespace Contacts.Services;

/// <summary>Window-backed UI services.</summary>
public sealed class WindowUiServices : IUiServices {
    /// <summary>
    /// Set once in the constructor; it is the fallback owner for dialogs and the only owner for
    /// settings and URL launching.
    /// </summary>
    private Window window;

    public WindowUiServices(Window window) {
        this.window = window;
    }

    /// <summary>
    /// False when there is no current Application or its actual variant is anything other than
    /// Dark.
    /// </summary>
    public bool IsDarkTheme => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// Shared by import and export; it lists both extensions, three MIME types and the Apple type
    /// so each platform's picker can match vCard files.
    /// </summary>
    private static readonly FilePickerFileType VCards = new("Contact cards") {
        Patterns = ["*.vcf", "*.vcard"],
        MimeTypes = ["text/vcard", "text/x-vcard", "text/directory"],
        AppleUniformTypeIdentifiers = ["public.vcard"]
    };

    public Task<string> AskAsync(string title, string message, params string[] buttons)
        => MessageDialog.ShowAsync(ActiveWindow(), title, message, buttons);

    public Task<string> PromptAsync(string title, string message, string initial, string okLabel)
        => Dialogs.PromptAsync(ActiveWindow(), title, message, initial, okLabel, false);

    public Task<BookViewModel> ChooseBookAsync(string title, string message, IReadOnlyList<BookViewModel> books,
        BookViewModel selected, string okLabel)
        => ChooseBookDialog.ShowAsync(ActiveWindow(), title, message, books, selected, okLabel);

    /// <summary>
    /// Dialogs parent to the main window that is currently active, falling back to the
    /// window these services were created for.
    /// </summary>
    private Window ActiveWindow() {
        // Only the classic desktop lifetime exposes a window list; any other lifetime gets the
        // constructor window directly.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            // If several windows report active, the first in Windows order wins.
            return desktop.Windows.FirstOrDefault(w => w.IsActive)
                ?? window;
        }
        return window;
    }

    public async Task<IReadOnlyList<string>> PickVCardFilesAsync() {
        IStorageProvider provider = ActiveWindow().StorageProvider;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions {
            Title = "Import contacts",
            AllowMultiple = true,
            FileTypeFilter = [VCards, FilePickerFileTypes.All]
        });
        // Files with no local path are skipped, so the result can be shorter than the selection,
        // or empty when nothing was picked.
        List<String> paths = [];
        foreach (IStorageFile file in files) {
            String path = file.TryGetLocalPath();
            if (path != null) paths.Add(path);
            file.Dispose();
        }
        return paths;
    }

    public async Task<bool> SaveVCardAsync(String suggestedName, String text) {
        IStorageProvider provider = ActiveWindow().StorageProvider;
        IStorageFile file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions {
            Title = "Export vCard",
            SuggestedFileName = suggestedName,
            DefaultExtension = "vcf",
            FileTypeChoices = [VCards],
            ShowOverwritePrompt = true
        });
        // A cancelled save picker gives null; this is reported as false with nothing written.
        if (file == null) return false;
        using (file) {
            await using Stream stream = await file.OpenWriteAsync();
            // Truncating means overwriting a longer existing file leaves none of its old trailing
            // bytes.
            stream.SetLength(0);
            // UTF8Encoding(false) writes no byte order mark; the writer is disposed before the
            // stream, so its buffer is flushed first.
            await using StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await writer.WriteAsync(text);
        }
        return true;
    }

    public async Task<String> PickImageAsync() {
        IStorageProvider provider = ActiveWindow().StorageProvider;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions {
            Title = "Choose a picture",
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });
        // Only the first file's local path is kept, while every file is still disposed; the result
        // is null if nothing was picked or it has no local path.
        String path = null;
        foreach (IStorageFile file in files) {
            if (path == null) path = file.TryGetLocalPath();
            file.Dispose();
        }
        return path;
    }

    public async Task<bool> EditAccountAsync(AccountEditorViewModel editor) {
        AccountEditorWindow dialog = new() { DataContext = editor };
        DialogFit.Apply(dialog, ActiveWindow());
        // The view model ends the dialog through this delegate, and its saved flag becomes the
        // ShowDialog result.
        editor.Close = saved => dialog.Close(saved);
        // The URL is opened without awaiting, and any result or error from OpenUrlAsync is
        // discarded.
        editor.OpenUrlRequested += uri => _ = OpenUrlAsync(uri);
        return await dialog.ShowDialog<Boolean>(ActiveWindow());
    }

    public async Task<bool> EditSmartGroupAsync(SmartGroupEditorViewModel editor) {
        SmartGroupWindow dialog = new() { DataContext = editor };
        DialogFit.Apply(dialog, ActiveWindow());
        editor.Close = saved => dialog.Close(saved);
        return await dialog.ShowDialog<Boolean>(ActiveWindow());
    }

    public async Task ShowSettingsAsync(SettingsViewModel settings) {
        SettingsWindow dialog = new() { DataContext = settings };
        // Sized and parented against the constructor window, not the active one.
        DialogFit.Apply(dialog, window);
        await dialog.ShowDialog(window);
    }

    public async Task OpenUrlAsync(Uri uri) {
        await window.Launcher.LaunchUriAsync(uri);
    }
}
