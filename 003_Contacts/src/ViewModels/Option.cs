namespace Contacts.ViewModels;

/// <summary>A value for a picker, shown by its label.</summary>
public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Pickers display the label rather than the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
