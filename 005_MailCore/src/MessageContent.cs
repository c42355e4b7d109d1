using System.IO;
using MimeKit;

namespace Mail.Core;

/// <summary>An attachment on a rendered message.</summary>
public sealed record AttachmentInfo(
  string FileName,
  string ContentType,
  long Size,
  MimeEntity Entity
)
{
  /// <summary>
  /// Writes the attachment out — decoded for an ordinary part, or as the
  /// whole message for an attached mail.
  /// </summary>
  public async Task SaveAsync(Stream destination, CancellationToken ct = default)
  {
    // Entities that are neither a part with content nor an attached message write nothing, and the
    // destination is left untouched.
    switch (Entity)
    {
      case MimePart { Content: not null } part:
        // The content is written decoded, so a base64 part comes out as the original bytes.
        await part.Content.DecodeToAsync(destination, ct);
        break;
      case MessagePart { Message: not null } attached:
        // An attached mail is written out whole, headers included, just as it was serialised.
        await attached.Message.WriteToAsync(destination, ct);
        break;
    }
  }
}

/// <summary>
/// A message, cleaned up for use as a html document: remote images and
/// whatever else would call home get cut out, and the attachments are
/// listed separately rather than drawn inline.
/// </summary>
public sealed record RenderedMessage(
  string Html,
  bool HasBlockedContent,
  IReadOnlyList<AttachmentInfo> Attachments
);

/// <summary>
/// A record, so two options with the same settings compare equal.
/// </summary>
public sealed record RenderOptions
{
  /// <summary>Off by default — a tracking pixel in an image is how spam learns you're real.</summary>
  public bool AllowRemoteContent { get; init; }

  /// <summary>Render for a dark theme.</summary>
  public bool Dark { get; init; }
}
