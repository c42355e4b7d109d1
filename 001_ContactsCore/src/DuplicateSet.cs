namespace Contacts.Core;

/// <summary>A group of cards found to be duplicates; <c>IsExact</c> marks an exact match
/// rather than a possible one.</summary>
public sealed record DuplicateSet<T>(IReadOnlyList<T> Cards, bool IsExact);
