/*
 * A mail folder whose identity, tree position and role are fixed once created, while its message
 * counts can be updated.
 */
namespace Mail.Core;

public sealed record MailFolder
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Path { get; init; } = string.Empty;
    public int Depth { get; init; }
    public FolderRole Role { get; init; }
    public int UnreadCount { get; set; }
    public int TotalCount { get; set; }
    public bool CanHoldMessages { get; init; } = true;
}
