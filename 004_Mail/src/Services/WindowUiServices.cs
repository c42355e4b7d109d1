/*
 * Carries out the app's prompts, file pickers, attachment saving and opening, URL launching and
 * window opening on behalf of an Avalonia main window. Pickers and prompts attach to whichever
 * desktop window is active, while files and URLs are launched through the main window. Each
 * attachment opened for viewing is written to a fresh folder under a per-user temp root, and
 * CleanTemp removes that root wholesale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Mail.Core;
using Mail.ViewModels;
using Mail.Views;
using IxvaRen.UI;

namespace Mail.Services;

public sealed class WindowUiServices(Window window) : IUiServices
{
    public bool IsDarkTheme => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public Task<string> AskAsync(string title, string message, params string[] buttons)
        => MessageDialog.ShowAsync(ActiveWindow(), title, message, buttons);

    // The window the user is actually looking at — main or any open message/
    // compose window — falling back to ours.
    private Window ActiveWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
               ?.Windows.FirstOrDefault(w => w.IsActive) ?? window;
    
    public async Task<IReadOnlyList<string>> PickFilesAsync()
    {
        var files = await ActiveWindow().StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach files",
            AllowMultiple = true
        });
        // Picked items without a local path are skipped, and every picked item is disposed whether
        // it is kept or not.
        var paths = new List<string>(files.Count);
        foreach (var f in files)
        {
            if (f.TryGetLocalPath() is { } path) paths.Add(path);
            f.Dispose();
        }
        return paths;
    }

    public async Task SaveAttachmentAsync(AttachmentInfo attachment)
    {
        var file = await ActiveWindow().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save attachment",
            SuggestedFileName = attachment.FileName,
            ShowOverwritePrompt = true
        });
        if (file is null) return;
        using (file)
        {
            await using var stream = await file.OpenWriteAsync();
            // Truncates the target so that overwriting a longer existing file leaves none of its
            // old bytes after the attachment.
            stream.SetLength(0);
            await attachment.SaveAsync(stream);
        }
    }
    
    /// <summary>
    /// Per-user folder under the system temp path; every opened attachment gets its own subfolder
    /// here.
    /// </summary>
    internal static readonly string TempRoot =
        Path.Combine(Path.GetTempPath(), $"Mail-{Environment.UserName}", "attachments");

    public async Task OpenAttachmentAsync(AttachmentInfo attachment)
    {
        // Twelve hex characters of a new GUID give each open its own folder, so two attachments
        // with the same file name do not collide.
        var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        // Off Windows the folder is limited to the owner's read, write and execute bits.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(dir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

        var fullDir = Path.GetFullPath(dir);
        // Only the name part of the attachment's file name is kept, and the write goes ahead only
        // if the resolved path sits directly in the new folder; otherwise a trace line is logged
        // and nothing is written.
        var path = Path.GetFullPath(Path.Combine(fullDir, Path.GetFileName(attachment.FileName)));
        if (!string.Equals(Path.GetDirectoryName(path), fullDir, StringComparison.Ordinal))
        {
            System.Diagnostics.Trace.WriteLine("Couldn't open " + attachment.FileName);
            return;
        }

        await using (var stream = File.Create(path))
            await attachment.SaveAsync(stream);

        // A file that cannot be resolved or launched is only traced; its copy stays in temp until
        // CleanTemp runs.
        bool launched = false;
        if (await window.StorageProvider.TryGetFileFromPathAsync(path) is { } storageFile)
        {
            using (storageFile)
                launched = await window.Launcher.LaunchFileAsync(storageFile);
        }

        if (!launched )
            System.Diagnostics.Trace.WriteLine("Couldn't open " + path);
    }

    public async Task OpenUrlAsync(Uri uri) => await window.Launcher.LaunchUriAsync(uri);

    public void ShowCompose(ComposeViewModel compose)
    {
        var w = new ComposeWindow { DataContext = compose };
        compose.Close = w.Close;
        
        // On a narrow main window the compose window is fitted by DialogFit, then its width cap is
        // lifted and it is placed at the main window's position.
        if (DialogFit.IsNarrow(window))
        {
            DialogFit.Apply(w, window);
            w.MaxWidth = double.PositiveInfinity;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Position = window.Position;
        }
        
        // Shown without an owner, whereas message windows are shown owned by the main window.
        w.Show();
    }

    public void ShowMessageFile(MessageFileViewModel message)
    {
        var w = new MessageWindow { DataContext = message };
        message.Close = w.Close;
        
        if (DialogFit.IsNarrow(window))
        {
            DialogFit.Apply(w, window);
            w.MaxWidth = double.PositiveInfinity;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Position = window.Position;
        }
        
        w.Show(window);
    }

    public async Task<bool> EditAccountAsync(AccountEditorViewModel editor)
    {
        var w = new AccountEditorWindow { DataContext = editor };
        DialogFit.Apply(w, ActiveWindow());
        // The bool passed to Close becomes the dialog result this method returns.
        editor.Close = saved => w.Close(saved);
        return await w.ShowDialog<bool>(ActiveWindow());
    }

    public async Task ShowSettingsAsync(SettingsViewModel settings)
    {
        var w = new SettingsWindow { DataContext = settings };
        DialogFit.Apply(w, window);
        await w.ShowDialog(window);
    }

    public static void CleanTemp()
    {
        // An IO or access error during the recursive delete is swallowed, so anything that could
        // not be removed is left in place.
        try { if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // in use — leave it
    }
}
