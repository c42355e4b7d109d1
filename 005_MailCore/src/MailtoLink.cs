/*
 * Splits a mailto: link into comma-joined To, Cc and Bcc lists plus a subject and body. Addresses
 * before '?' and every to= value go into To. Subject and body are decoded with '+' as a space,
 * while addresses are not. Pairs without '=' and unknown keys are ignored, and a repeated subject
 * or body keeps the last value.
 */
using System;
using System.Collections.Generic;

namespace Mail.Core;

/// <summary>A parsed <c>mailto:</c> link.</summary>
public sealed record MailtoLink(string To, string Cc, string Bcc, string Subject, string Body)
{
    public static MailtoLink Parse(string link)
    {
        var scheme = link.IndexOf(':') + 1;
        var query = link.IndexOf('?', scheme);

        var to = new List<string>();
        var cc = new List<string>();
        var bcc = new List<string>();
        var subject = string.Empty;
        var body = string.Empty;

        AddAddresses(to, link[scheme..(query < 0 ? link.Length : query)]);

        if (query >= 0)
            foreach (var pair in link[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting only at the first '=' lets values themselves contain '='.
                var parts = pair.Split('=', 2);
                if (parts.Length != 2) continue;
                switch (parts[0].ToLowerInvariant())
                {
                    case "to": AddAddresses(to, parts[1]); break;
                    case "cc": AddAddresses(cc, parts[1]); break;
                    case "bcc": AddAddresses(bcc, parts[1]); break;
                    case "subject": subject = Text(parts[1]); break;
                    case "body": body = Text(parts[1]); break;
                }
            }

        return new MailtoLink(string.Join(", ", to), string.Join(", ", cc), string.Join(", ", bcc), subject, body);
    }

    static void AddAddresses(List<string> list, string escaped)
    {
        // Decoding happens before splitting, so an encoded %2C also separates addresses.
        foreach (var part in Uri.UnescapeDataString(escaped).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            list.Add(part);
    }

    /// <summary>Percent decoding, where '+' means a space.</summary>
    /// <remarks>
    /// Some mail clients write a space as '+' even inside the query, though
    /// RFC 6068 says only the form encoding uses it.
    /// </remarks>
    static string Text(string escaped) => Uri.UnescapeDataString(escaped.Replace('+', ' '));
}
