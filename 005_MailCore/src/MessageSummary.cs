/*
 * One message-list row: its identity and header fields are fixed once built, while the preview
 * text and the read, flagged and answered states can change.
 */
namespace Mail.Core;

public sealed class MessageSummary
{
    public required Guid AccountId { get; init; }
    public required string FolderId { get; init; }
    public required string Id { get; init; }
    public DateTimeOffset Date { get; init; }
    public string FromName { get; init; } = string.Empty;
    public string FromAddress { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Preview { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public bool IsFlagged { get; set; }
    public bool IsAnswered { get; set; }
    public bool HasAttachments { get; init; }
    public string MessageId { get; init; } = string.Empty;

    /// <summary>
    /// The display name, or the address when the name is empty.
    /// </summary>
    public string Sender => FromName.Length > 0 ? FromName : FromAddress;
}
