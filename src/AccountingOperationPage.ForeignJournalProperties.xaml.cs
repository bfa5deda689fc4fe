/*
 * Part of the accounting page: takes the operation id from the navigation query key "id" and
 * raises its own PropertyChanged event for bindings.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrireLor;

/// <summary>
/// Pagina per registrazioni contabili (prima nota).
/// </summary>
[QueryProperty("OperationId", "id")]
public partial class AccountingOperationPage : ContentPage, INotifyPropertyChanged
{
    #region Properties per xaml

    public long OperationId { get; set; } = -1;
    /// <summary>
    /// True only while OperationId keeps its default of -1.
    /// </summary>
    public bool EditButtonVisible => OperationId == -1;

    #endregion

    CancellationTokenSource _cts = new();

    #region PropertyChanged

    /// <summary>
    /// Declared with new, so it hides the base class event.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyLocalProperty([CallerMemberName] String? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    #endregion
}
