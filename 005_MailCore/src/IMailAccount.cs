using MimeKit;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mail.Core;

/// <summary>One mailbox, over whichever protocol it speaks.</summary>
public interface IMailAccount : IAsyncDisposable
{
    AccountSettings Settings { get; }

    /// <summary>
    /// Connects and signs in to prove the settings work, which is why it takes no other input.
    /// </summary>
    Task TestAsync(CancellationToken ct);
    Task<IReadOnlyList<MailFolder>> GetFoldersAsync(CancellationToken ct);

    /// <summary>A page of a folder.</summary>
    Task<MessagePage> GetMessagesAsync(MailFolder folder, int offset, int count, CancellationToken ct);
    Task<IReadOnlyList<MessageSummary>> SearchAsync(MailFolder folder, string query, int max, CancellationToken ct);

    /// <summary>The whole message.</summary>
    Task<MimeMessage> GetMessageAsync(MailFolder folder, string id, CancellationToken ct);

    Task SetReadAsync(MailFolder folder, IReadOnlyList<string> ids, bool read, CancellationToken ct);
    Task SetFlaggedAsync(MailFolder folder, IReadOnlyList<string> ids, bool flagged, CancellationToken ct);
    Task MoveAsync(MailFolder folder, IReadOnlyList<string> ids, MailFolder destination, CancellationToken ct);
    Task DeleteAsync(MailFolder folder, IReadOnlyList<string> ids, CancellationToken ct);

    Task SendAsync(MimeMessage message, CancellationToken ct = default);

    /// <summary>Returns the id the copy was given, so a re-save can replace it.</summary>
    Task<string?> SaveDraftAsync(MimeMessage message, string? replacesId, CancellationToken ct = default);

    /// <summary>Marks the message as replied to. By default it does nothing.</summary>
#pragma warning disable MA0042 // a default implementation
    Task SetAnsweredAsync(MailFolder folder, string id, CancellationToken ct) => Task.CompletedTask;
#pragma warning restore MA0042
}
