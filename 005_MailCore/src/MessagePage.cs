namespace Mail.Core;

/// <summary>
/// A page of message summaries from one folder. <c>Total</c> is the number in the folder;
/// for a filtered search it's how many matched.
/// </summary>
public sealed record MessagePage(IReadOnlyList<MessageSummary> Messages, int Total)
{
    /// <summary>
    /// A shared instance for "nothing to show", with no messages and a total of zero.
    /// </summary>
    public static readonly MessagePage Empty = new([], 0);
}
