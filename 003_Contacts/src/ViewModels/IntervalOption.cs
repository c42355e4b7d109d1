namespace Contacts.ViewModels;

/// <summary>A refresh interval in minutes, shown by its label.</summary>
public sealed record IntervalOption(int Minutes, string Label)
{
    /// <summary>
    /// Pickers display the label rather than the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
