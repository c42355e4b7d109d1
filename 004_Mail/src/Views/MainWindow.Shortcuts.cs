using Avalonia.Controls;
using Avalonia.Input;
using System.Windows.Input;

namespace Mail.Views
{
	public partial class MainWindow : Window
	{
		private sealed record Shortcut(string Menu, string Header, Key Key, KeyModifiers Modifiers, ICommand Command);

		/// <summary>
		/// The item is enabled as its command can execute, following CanExecuteChanged. InputGesture
		/// only shows the shortcut text.
		/// </summary>
		internal static MenuItem Item(string header,ICommand command,Key? key=null,KeyModifiers mods=KeyModifiers.None)
			=> new MenuItem { Header=header,Command=command,InputGesture=key.HasValue ? new KeyGesture(key.Value,mods) : null };

		/// <summary>
		/// The "p" format gives the platform-specific gesture text, e.g. Ctrl+N on Windows, ⌘N on
		/// macOS.
		/// </summary>
		internal static string Hint(string header,Key key,KeyModifiers mods) => header+" ("+new KeyGesture(key,mods).ToString("p",null)+")";
	}
}
