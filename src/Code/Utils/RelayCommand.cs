/*
 * Adapts a parameterless Action to WPF's ICommand: the command parameter is ignored, CanExecute
 * always returns true, and a null action makes Execute do nothing.
 */
using System.Windows.Input;

namespace Launcher.Code.Utils
{
    public class RelayCommand : ICommand
    {
        private readonly Action? m_Execute;

        public event EventHandler? CanExecuteChanged;

        public RelayCommand(Action? execute)
        {
            m_Execute = execute;
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            m_Execute?.Invoke();
        }
    }
}
