/*
 * Shows a list of shipping boxes fetched through ApiServices and lets the user add boxes, edit
 * them or flip their active flag. The list reloads every time the page appears, and Save and the
 * per-row toggle each send a save request and then reload. Edit copies a row into the form and
 * keeps its id in _editingId, which Save passes along until ClearForm resets it. The _busy flag is
 * shared by loading and both save paths, so a request started while another runs is dropped rather
 * than queued.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace BrireLor
{
    public partial class TransportBoxesPage : ContentPage
    {
        private readonly ApiServices _api = new();
        private readonly ObservableCollection<SiteCdekBoxModel> _boxes = [];
        /// <summary>
        /// Id of the row that Edit loaded into the form. It is null while the form is not editing,
        /// and Save passes it to the API as it stands.
        /// </summary>
        private long? _editingId;
        /// <summary>
        /// Set while a request runs. Every handler that checks it returns at once without doing
        /// anything.
        /// </summary>
        private bool _busy;

        public TransportBoxesPage()
        {
            InitializeComponent();
            BoxesView.ItemsSource = _boxes;
            // The navigation bar is shown on Android and hidden on WinUI. Other platforms keep the
            // Shell default.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                Shell.SetNavBarIsVisible(this, true);
            }
            else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                Shell.SetNavBarIsVisible(this, false);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // A load that starts while another request runs is skipped, not deferred.
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                List<SiteCdekBoxModel> boxes = await _api.GetSiteCdekBoxesAsync();
                // The same bound collection is cleared and refilled, so the list view keeps its
                // item source.
                _boxes.Clear();
                foreach (SiteCdekBoxModel box in boxes)
                {
                    _boxes.Add(box);
                }

                StatusLabel.Text = $"Коробок: {_boxes.Count}";
            }
            catch (Exception exception)
            {
                StatusLabel.Text = "Не удалось загрузить коробки: " + exception.Message;
            }
            finally
            {
                _busy = false;
            }
        }

        private async void Save_Clicked(object sender, EventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // Any blank field fails here and shows the alert, and nothing is sent. So does a width
            // of "0" or "250", or a weight of "12.5", because the weight must parse as an integer.
            if (!TryDecimal(WidthEntry.Text, out decimal width) ||
                !TryDecimal(HeightEntry.Text, out decimal height) ||
                !TryDecimal(LengthEntry.Text, out decimal length) ||
                !int.TryParse(WeightEntry.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int weight) ||
                width < 1 || width > 200 || height < 1 || height > 200 || length < 1 || length > 200 || weight < 1)
            {
                await DisplayAlertAsync(
                    "Проверка данных",
                    "Укажите размеры от 1 до 200 см и положительный вес коробки в граммах.",
                    "ОК");
                return;
            }

            _busy = true;
            SaveButton.IsEnabled = false;
            try
            {
                await _api.SaveSiteCdekBoxAsync(_editingId, new SiteCdekBoxSaveModel
                {
                    WidthCm = width,
                    HeightCm = height,
                    LengthCm = length,
                    WeightGrams = weight,
                    Active = ActiveSwitch.IsToggled
                });
                ClearForm();
                // This is cleared before the reload because LoadAsync returns without loading
                // while _busy is set. The finally block clears it again.
                _busy = false;
                await LoadAsync();
                // Set after the reload so that it replaces the box count LoadAsync just wrote.
                StatusLabel.Text = "Коробка сохранена.";
            }
            catch (Exception exception)
            {
                // On failure the form is not cleared, so the user can correct the input and retry.
                await DisplayAlertAsync("Ошибка", exception.Message, "ОК");
            }
            finally
            {
                _busy = false;
                SaveButton.IsEnabled = true;
            }
        }

        private void Edit_Clicked(object sender, EventArgs e)
        {
            if ((sender as Button)?.CommandParameter is not SiteCdekBoxModel box)
            {
                return;
            }

            _editingId = box.Id;
            // "0.##" drops trailing zeros and keeps at most two decimals, so 12.50 becomes "12.5".
            // It uses the current culture's separator, so TryDecimal's first attempt reads it
            // back.
            WidthEntry.Text = box.WidthCm.ToString("0.##", CultureInfo.CurrentCulture);
            HeightEntry.Text = box.HeightCm.ToString("0.##", CultureInfo.CurrentCulture);
            LengthEntry.Text = box.LengthCm.ToString("0.##", CultureInfo.CurrentCulture);
            WeightEntry.Text = box.WeightGrams.ToString(CultureInfo.CurrentCulture);
            ActiveSwitch.IsToggled = box.Active;
            SaveButton.Text = "Сохранить изменения";
            StatusLabel.Text = $"Редактирование: {box.Name}";
        }

        private async void Toggle_Clicked(object sender, EventArgs e)
        {
            if ((sender as Button)?.CommandParameter is not SiteCdekBoxModel box || _busy)
            {
                return;
            }

            _busy = true;
            try
            {
                // Sends the row's stored dimensions and weight with only Active inverted. The form
                // and _editingId are left as they are.
                await _api.SaveSiteCdekBoxAsync(box.Id, new SiteCdekBoxSaveModel
                {
                    WidthCm = box.WidthCm,
                    HeightCm = box.HeightCm,
                    LengthCm = box.LengthCm,
                    WeightGrams = box.WeightGrams,
                    Active = !box.Active
                });
                // Cleared early for the same reason as in Save, so that LoadAsync is not skipped.
                _busy = false;
                await LoadAsync();
            }
            catch (Exception exception)
            {
                await DisplayAlertAsync("Ошибка", exception.Message, "ОК");
            }
            finally
            {
                _busy = false;
            }
        }

        private void Clear_Clicked(object sender, EventArgs e)
        {
            ClearForm();
        }

        private void ClearForm()
        {
            // After this reset, the next Save passes a null id instead of the last edited one.
            _editingId = null;
            WidthEntry.Text = HeightEntry.Text = LengthEntry.Text = WeightEntry.Text = string.Empty;
            // A cleared form starts with the box marked active.
            ActiveSwitch.IsToggled = true;
            SaveButton.Text = "Сохранить";
        }

        /// <summary>
        /// Tries the current culture first, then treats ',' as '.' under the invariant culture, so
        /// both "12,5" and "12.5" read as 12.5. Group separators are allowed only by the last
        /// attempt. Null fails all parses.
        /// </summary>
        private static bool TryDecimal(string value, out decimal result)
        {
            return decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result) ||
                decimal.TryParse(value?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result) ||
                decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result);
        }
    }
}
