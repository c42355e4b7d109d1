/*
 * Pairs a value with the label shown as its display text.
 */
namespace Contacts.ViewModels;

public sealed record Choice<T>(T Value, string Label)
{
	public override string ToString()
		=> Label;
}
