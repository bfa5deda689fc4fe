/*
 * Adds to the reconciliation page an integer set during navigation, and a private nested state
 * class whose constructor does nothing.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using BrireLor.Models;
using BrireLor.Services;

using Command = Microsoft.Maui.Controls.Command;

namespace BrireLor
{
    [QueryProperty(nameof(ReconciliationId), "id")]
    public partial class CommissionReconciliationPage : ContentPage
    {
        /// <summary>
        /// Shell navigation assigns this from the "id" query parameter, as mapped by the
        /// QueryProperty attribute on the class.
        /// </summary>
        public int ReconciliationId { get; set; }

        private sealed partial class ReconciliationState
        {
            public ReconciliationState()
            {
            }
        }
    }
}
