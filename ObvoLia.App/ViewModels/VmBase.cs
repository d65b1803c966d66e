/*
 * Base for view models: Set stores a new field value and raises PropertyChanged only when the
 * value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObvoLia.App.ViewModels;

public abstract class VmBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Returns false without notifying when Equals finds the values equal, so callers can skip
    /// dependent updates.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    { if (Equals(field, value)) return false; field = value; Raise(propertyName); return true; }
}
