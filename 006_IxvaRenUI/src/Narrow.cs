using Avalonia.Controls;

namespace IxvaRen.UI;

/// <summary>
/// A window's compact layout: below a width the window gets the <c>narrow</c> class, which its
/// styles select, and code-behind hears of each change for what styles can't do.
/// </summary>
public static class Narrow
{
	/// <summary>
	/// Keeps <paramref name="window"/>'s <c>narrow</c> class set while it is narrower than
	/// <paramref name="width"/>, calling <paramref name="changed"/> on each switch and once at the start.
	/// </summary>
	public static void Watch(Window window, double width, Action<bool> changed)
	{
		bool? current = null;
		void Update(double actual)
		{
			// A zero or unset width means the window isn't laid out yet, so it counts as wide.
			var narrow = actual is > 0 && actual < width;
			if (narrow == current) return;
			current = narrow;
			window.Classes.Set("narrow", narrow);
			changed(narrow);
		}
		window.SizeChanged += (_, e) => Update(e.NewSize.Width);
		Update(double.IsNaN(window.Width) ? 0 : window.Width);
	}
}
