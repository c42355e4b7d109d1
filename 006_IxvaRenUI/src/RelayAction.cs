using System.Windows.Input;
using Avalonia.Threading;

namespace IxvaRen.UI;

/// <summary>
/// Wraps delegates as an ICommand and ignores the parameter.
/// </summary>
public sealed class RelayAction(Action action, Func<bool>? canExecute = null) : ICommand
{
	/// <summary>
	/// Handlers are discarded and the event is never raised, so the enabled state is known only
	/// by calling CanExecute.
	/// </summary>
	public event EventHandler? CanExecuteChanged { add { } remove { } }

	/// <summary>Without a predicate the command can always execute.</summary>
	public bool CanExecute(object? parameter) => canExecute?.Invoke() != false;

	/// <summary>
	/// Posted, so the command runs after the current input event has finished.
	/// </summary>
	public void Execute(object? parameter) => Dispatcher.UIThread.Post(action);
}
