namespace IxvaRen.Exchange;

/// <summary>
/// Microsoft 365 / Exchange Online, recognised by its host names. It
/// doesn't allow Exchange Web Services, so a lookup that lands there
/// points the user to the Microsoft sign-in instead.
/// </summary>
public static class ExchangeOnline
{
    public const string AccountKind = "Microsoft 365 / Exchange Online";

    private static readonly string[] Domains =
        ["office365.com", "office.com", "outlook.com", "office365.us"];

    public static bool IsHost(string host)
    {
        // The trailing dot of a fully qualified name is dropped. Matching needs the exact name or
        // a "." boundary, so "eu.outlook.com" matches and "myoutlook.com" does not.
        var bare = host.TrimEnd('.');
        return Domains.Any(domain =>
            bare.Equals(domain, StringComparison.OrdinalIgnoreCase)
            || bare.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    public static AppException Error(string host) => new(
        $"{host} is Exchange Online, which doesn't allow Exchange Web Services. Add this mailbox as a {AccountKind} account instead: Microsoft's sign-in page opens in your browser.",
        null);
}
