using System.Windows.Input;

namespace MyStepViewer.Core.Utils;

/// <summary>
/// Command the window binds to; it can always run, so CanExecuteChanged is never raised.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute) => _execute = execute;

#pragma warning disable 0067
    public event EventHandler CanExecuteChanged;
#pragma warning restore 0067

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _execute();
}
