using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.WpfUtils.ViewModels;

/// <summary>
/// The base of view models that WPF bindings follow: raises <see cref="PropertyChanged"/> when a property's value
/// changes.
/// </summary>
public abstract class BindableBase : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> in <paramref name="field"/> and raises <see cref="PropertyChanged"/>, unless
    /// the field already holds an equal value.
    /// </summary>
    /// <returns>Whether the value changed.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
