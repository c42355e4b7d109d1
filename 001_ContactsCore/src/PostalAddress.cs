namespace Contacts.Core;

/// <summary>A postal address with its type label.</summary>
public sealed record PostalAddress(string Label, string Street, string City, string Region,
    string PostalCode, string Country)
{
    /// <summary>True when the address carries nothing but a label.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Street) && string.IsNullOrWhiteSpace(City)
        && string.IsNullOrWhiteSpace(Region) && string.IsNullOrWhiteSpace(PostalCode)
        && string.IsNullOrWhiteSpace(Country);

    /// <summary>The address as display lines: street lines, then "City, Region PostalCode", then the country.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            // Each line of a multi-line street becomes its own display line, trimmed, with blank
            // lines dropped.
            var lines = Street.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // City, Region and PostalCode give "Springfield, IL 62701"; with only a postal code it
            // is "62701", and with nothing the line is empty and skipped.
            var cityLine = string.Join(", ", new[]
            {
                City,
                string.Join(' ', new[] { Region, PostalCode }.Where(s => !string.IsNullOrWhiteSpace(s))),
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (cityLine.Length > 0) lines.Add(cityLine);
            // The country goes on its own last line, so OneLine ends with it after a comma.
            if (!string.IsNullOrWhiteSpace(Country)) lines.Add(Country.Trim());
            return lines;
        }
    }

    /// <summary>The address in one line, for lists.</summary>
    public string OneLine => string.Join(", ", Lines);
}
