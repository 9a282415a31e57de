/*
 * Base for bindable view models: SetProperty stores a value and raises PropertyChanged only when
 * it differs. It returns whether it did, so setters can chain side effects.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VolumePilot.UI.ViewModels;

public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // The static object.Equals handles nulls and boxes value types, so equal values cause no
        // store and no notification.
        if (Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
