/*
 * Base for bindable view models: SetProperty stores a value and raises PropertyChanged only on a
 * real change, while OnPropertyChanged serves computed properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelneDor.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false lets callers raise dependent notifications only on actual changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
