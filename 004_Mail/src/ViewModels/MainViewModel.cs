/*
 * Declares the callback contract a compose screen uses to reach its host (recent addresses, sent
 * and draft-saved notifications), plus enums for mailbox entry kinds, message filters and
 * compact-layout pages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mail.Core;
using Mail.Services;
using MimeKit;

namespace Mail.ViewModels;

public interface IComposeHost
{
    /// <summary>
    /// The host supplies this list; the read-only type means callers of the interface cannot change
    /// it.
    /// </summary>
    IReadOnlyList<string> RecentAddresses { get; }
    Task OnSentAsync(AccountViewModel account, Draft draft, MimeMessage message);
    Task OnDraftSavedAsync(AccountViewModel account);
}

public enum MailboxKind { AllInboxes, AccountHeader, Folder }
public enum MessageFilter { All, Unread, Flagged }
public enum CompactPage { Mailboxes, Messages, Message }
