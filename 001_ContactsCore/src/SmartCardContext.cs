namespace Contacts.Core;

/// <summary>
/// What a smart-group rule is matched against, besides the card itself.
/// </summary>
public sealed record SmartCardContext(
        string BookKey,
        Func<string, bool> InGroup,
        DateOnly Today);
