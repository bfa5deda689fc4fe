using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;

namespace BrireLor
{
    /// <summary>
    /// Scheda di dettaglio di un singolo dipendente, con l'elenco delle
    /// commesse lavorate.
    /// </summary>
    [QueryProperty(nameof(EmployeeId), "id")]
    public partial class EmployeePage : ContentPage
    {
        #region Query property bridge

        /// <summary>
        /// Routing parameter ricevuto dalla Page e forwardato al dataset.
        /// </summary>
        public string EmployeeId
        {
            get => eDataset.EmployeeId;
            // A null from routing is stored as an empty string, so the dataset never receives
            // null.
            set => eDataset.EmployeeId = value ?? string.Empty;
        }

        #endregion
        #region Costruttore

        public EmployeePage()
        {
            InitializeComponent();

            // The busy indicator stays up until both loads return, because disposing the scope at
            // the end of the block closes it.
            using (Busy.For(eDataset.Strings["loading.employee"]))
            {
                // Carico subito la lista delle commesse.
                eDataset.LoadCandele();

                // Costruisco il profilo dell'operaio.
                eDataset.LoadEmployees();
            }

            // These handlers are attached after the loads above have run, so they serve the
            // reloads started later by Search and ResetSearch.
            eDataset.CandeleLoadingFailed += (_, reason) => OnLoadingFailed(reason);
            eDataset.EmployeesLoadingFailed += (_, reason) => OnLoadingFailed(reason);

            // Pre-popolo il campo con lo stato corrente.
            sFldFilter.Text    = eDataset.CandeleFilter;
            // Index 0 is the value ResetSearch treats as the default type.
            sCmbType.SelectedIndex = eDataset.CandeleTypeIndex;
            sChkShowBurned.IsChecked = eDataset.IncludeBurned;
        }

        #endregion
        #region Eventi di pagina

        // Profilo caricato -> mostro la scheda con effetto fade.
        private async void EmployeeLoaded(object? psnSender, EventArgs psEventArgs)
        {
            sFrmError.IsVisible    = false;
            sLblExceptionHeader.Text = string.Empty;

            await sGrdEmployeeDetail.FadeToAsync(1, 200);
        }

        // Profilo non trovato / errore di lettura -> mostro l'errore.
        private async void EmployeeLoadingFailed(object? psnSender, string psReason)
        {
            // The reason is set first, so the error frame already has its text when it becomes
            // visible.
            sLblExceptionHeader.Text = psReason;

            await sGrdEmployeeDetail.FadeToAsync(0, 200);
            // The frame is shown only after the detail grid has faded out, so the two never
            // overlap.
            sFrmError.IsVisible      = true;

            await sFrmError.FadeToAsync(1, 200);
        }

        #endregion
        #region Eventi UI

        // Tap sui controlli di ricerca/filtro: ricarico le commesse.
        private void Search(object? psnSender, EventArgs psEventArgs)
        {
            // Control state is copied into the dataset before the reload, and null text becomes
            // empty.
            eDataset.CandeleFilter   = sFldFilter.Text ?? string.Empty;
            eDataset.CandeleTypeIndex = sCmbType.SelectedIndex;
            eDataset.IncludeBurned   = sChkShowBurned.IsChecked;
            eDataset.LoadCandele();
        }

        // Reset dei controlli di ricerca + reload.
        private async void ResetSearch(object? psnSender, EventArgs psEventArgs)
        {
            sFldFilter.Text     = string.Empty;
            sCmbType.SelectedIndex = 0;

            // The checkbox fades out before it is re-checked, so the change of state is not seen
            // while it is fully visible.
            await sChkShowBurned.FadeToAsync(0, aiMilliseconds: 100);
            sChkShowBurned.IsChecked = true;

            // The text field and picker fade out together, and the method waits for both before
            // setting their values again.
            await Task.WhenAll(
                sFldFilter.FadeToAsync(0, aiMilliseconds: 100),
                sCmbType.FadeToAsync(0, aiMilliseconds: 100));

            sFldFilter.Text        = string.Empty;
            sCmbType.SelectedIndex = 0;
            sChkShowBurned.IsChecked = true;

            await Task.WhenAll(
                sFldFilter.FadeToAsync(1, aiMilliseconds: 100),
                sCmbType.FadeToAsync(1, aiMilliseconds: 100),
                sChkShowBurned.FadeToAsync(1, aiMilliseconds: 100));

            // The dataset is updated only after every fade-in has finished, so the reload runs
            // with the same defaults now shown in the controls.
            eDataset.CandeleFilter    = string.Empty;
            eDataset.CandeleTypeIndex = 0;
            eDataset.IncludeBurned    = true;
            eDataset.LoadCandele();
        }

        // Apertura mappa dalla scheda operaio.
        private async void OpenMap(object? psnSender, EventArgs psEventArgs)
        {
            await eDataset.Navigation.PushAsync(new MapPage());
        }

        // Pagina di errore: torna all'elenco dipendenti.
        private async void Error(object? psnSender, EventArgs psEventArgs)
        {
            await eDataset.Navigation.PopAsync();
        }

        #endregion
    }
}
