using CommunityToolkit.Mvvm.ComponentModel;
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>A configured mail account and its folders.</summary>
public sealed partial class AccountViewModel : ObservableObject
{
    public AccountViewModel(AccountSettings settings, IMailAccount mail)
    {
        Settings = settings;
        Mail = mail;
        // Starts empty rather than null, so Folder and FolderById return null before the account
        // connects instead of throwing.
        Folders = [];
    }

    public AccountSettings Settings { get; }
    public IMailAccount Mail { get; set; }

    /// <summary>Folders in standard order; empty until connected.</summary>
    public IReadOnlyList<MailFolder> Folders { get; set; }

    /// <summary>The folder with the given special role, if any.</summary>
    public MailFolder? Folder(FolderRole role) => Folders.FirstOrDefault(f => f.Role == role);

    /// <summary>The folder with the given stable id, if any.</summary>
    public MailFolder? FolderById(string id) => Folders.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// Set when a connection or refresh fails; views show it next to the account.
    /// </summary>
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isRefreshing;

    public string DisplayName => Settings.DisplayName;
    /// <summary>
    /// Any kind not listed, including values added later, is labelled as Exchange Server.
    /// </summary>
    public string KindLabel => Settings.Kind switch
    {
        AccountKind.Imap => "IMAP",
        AccountKind.Pop3 => "POP3",
        AccountKind.ExchangeOnline => "Microsoft 365",
        _ => "Exchange Server"
    };

    public override string ToString() => Settings.DisplayName + " <" + Settings.EmailAddress + ">";
}
