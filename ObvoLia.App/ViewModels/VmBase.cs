using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObvoLia.App.ViewModels;

public abstract class VmBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent properties only on a real
    /// change; equal values raise nothing.
    /// </summary>
    protected bool Set<T>(ref T f, T v, [CallerMemberName] string? n = null)
    { if (Equals(f, v)) return false; f = v; Raise(n); return true; }
}
