namespace Contacts.Core;

/// <summary>A phone, email, URL, social profile or related name with its type label.</summary>
public sealed record LabeledValue(string Label, string Value);
