/*
 * Builds short list previews. FromMessage takes the plain-text body, or converts the HTML one when
 * there is no plain text. FromText drops quotes and the signature and reduces the text to one line
 * of at most length characters plus an ellipsis.
 */
using System.Text;
using MimeKit;

namespace Mail.Core;

/// <summary>List-row preview: a body sample trimmed of signatures, quotes and tags.</summary>
public static class Preview
{
    public static string FromMessage(MimeMessage message, int length = 200)
    {
        try
        {
            var text = MessageRenderer.PreferredBody(message.Body, html: false)?.Text;
            if (text == null && MessageRenderer.PreferredBody(message.Body, html: true) is { } html)
                text = MessageRenderer.HtmlToPlainText(html.Text ?? string.Empty);
            return FromText(text ?? string.Empty, length);
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or ArgumentException)
        {
            // Errors of these kinds while reading the body give an empty preview instead of
            // failing the list.
            return string.Empty;
        }
    }

    public static string FromText(string text, int length = 200)
    {
        var words = new StringBuilder();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('>') || line.Length == 0) continue;
            if (line == "--" || line == "-- ") break; // signature separator
            if (words.Length > 0) words.Append(' ');
            words.Append(line);
            // Collecting stops at twice the target length, leaving spare text for the whitespace
            // collapse below.
            if (words.Length >= length * 2) break;
        }
        var collapsed = System.Text.RegularExpressions.Regex.Replace(words.ToString(), @"\s+", " ").Trim();
        // With length 200 and 250 collapsed characters, the first 200 are kept, trailing spaces
        // are trimmed, and an ellipsis is appended.
        return collapsed.Length > length ? collapsed[..length].TrimEnd() + '…' : collapsed;
    }
}
