/*
 * Pairs a number of minutes with the text that stands for it.
 */
namespace Mail.ViewModels;

public sealed record IntervalOption(int Minutes, string Label)
{
    /// <summary>
    /// Anything that turns the record into a string shows only Label.
    /// </summary>
    public override string ToString() => Label;
}
