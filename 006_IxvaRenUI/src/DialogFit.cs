using Avalonia.Controls;

namespace IxvaRen.UI;

/// <summary>
/// A dialog owned by a window has to fit on that window: at a compact width a
/// dialog with a fixed minimum size runs past its owner, with OK off the bottom.
/// </summary>
public static class DialogFit
{
	/// <summary>The compact-size cutoff, in DIPs of the owner's width.</summary>
	public const double CompactWidth = 720;

	/// <summary>Whether there is less room than a dialog is drawn for.</summary>
	public static bool IsNarrow(Window owner) => owner.Bounds.Width is > 0
		and < CompactWidth;

	/// <summary>
	/// At a compact owner width, the wanted width capped to the owner's width less 72 DIPs,
	/// but never under 220; at any other width the wanted width.
	/// </summary>
	public static double ContentWidth(Window owner, double wanted)
		=> IsNarrow(owner) ? Math.Min(wanted, Math.Max(220, owner.Bounds.Width - 72)) : wanted;

	/// <summary>At compact width: lifts the dialog's minimum size and caps it to its owner.</summary>
	public static void Apply(Window dialog, Window owner)
	{
		// A zero width means the owner is not laid out yet; it is then treated as wide and the
		// dialog left alone.
		if (!IsNarrow(owner)) return;
		var width = owner.Bounds.Width;
		dialog.MinWidth = 0;
		dialog.MinHeight = 0;
		// Sixteen DIPs narrower than the owner, but never under 260.
		dialog.MaxWidth = Math.Max(260, width - 16);
		// A dialog that does not size to its content takes the owner's size.
		if (dialog.SizeToContent == SizeToContent.Manual)
		{
			dialog.Width = width;
			dialog.Height = owner.Bounds.Height;
		}
	}
}
