/*
 * Base for bindable models. Set writes the backing field and raises PropertyChanged with the
 * calling property's name, but only when the new value differs under the type's default equality.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrireLor.Models;

/// <summary>Общая основа строк заказа с уведомлением об изменении свойств для привязок.</summary>
public abstract class ObservableModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
