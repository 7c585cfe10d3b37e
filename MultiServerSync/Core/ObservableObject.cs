/*
 * Provides change notification for view models and an ICommand built from delegates. Set assigns
 * and raises only when the default equality comparer sees a different value, and CallerMemberName
 * supplies the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace MultiServerSync.Core;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Returns false without raising, so setters can skip dependent work when the value is
        // unchanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    protected void RaiseMany(params string[] names) { foreach (var name in names) Raise(name); }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object> _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Forwards to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute on its own
    /// schedule.
    /// </summary>
    public event EventHandler CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
    /// <summary>
    /// A null predicate means the command is always executable.
    /// </summary>
    public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
    /// <summary>
    /// The parameter is handed on to the action and to canExecute.
    /// </summary>
    public void Execute(object parameter) => _execute(parameter);
}
