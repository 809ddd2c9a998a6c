/*
 * Shared view-model plumbing: a base class that raises PropertyChanged and stores a property only
 * when its value changes, plus two ICommand types. RelayCommand can always run. AsyncCommand
 * reports itself unavailable while its task runs, refuses re-entry and passes failures to one
 * static handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TelephoneSip.UI;

/// <summary>Minimal INotifyPropertyChanged helper.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Notifies every bound property at once (an empty property name covers them all).</summary>
    protected void RaiseAllChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default equality comparer decides; an equal value returns false and raises nothing,
        // otherwise the field is stored, the change raised, and true returned.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }
}

/// <summary>Simple synchronous command.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    /// <summary>
    /// CanExecute is always true, so the event is never raised and its accessors keep no handlers.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>Async command that runs one execution at a time; failures go to <see cref="ErrorHandler"/>.</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _running;

    public AsyncCommand(Func<Task> execute) => _execute = execute;

    /// <summary>Global place where command failures are reported (set by the app).</summary>
    public static Action<Exception>? ErrorHandler { get; set; }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running;

    /// <summary>
    /// Runs as async void, so every exception is caught here; with no ErrorHandler set, a failure
    /// is dropped. The _running check also blocks callers that skip CanExecute.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (_running)
        {
            return;
        }

        _running = true;
        // Raised before the await so bound controls can disable while the task runs.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            ErrorHandler?.Invoke(ex);
        }
        finally
        {
            // Runs on success and failure alike, so the command always becomes available again.
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
