using System.IO.Ports;

namespace BrireLor.DopPages;

    /// <summary>
    /// Страница для выбора COM-порта сканера штрихкодов
    /// </summary>
    public partial class NewPort : ContentPage
    {
        // Конструктор: загружает список COM-портов сканера штрихкодов
        public NewPort()
        {
            InitializeComponent();
            LoadPorts();
        }

        // Загрузка доступных COM-портов в Picker
        private void LoadPorts()
        {
            var ports = SerialPort.GetPortNames();
            PortPicker.ItemsSource = ports;

            // Загружаем сохраненный порт
            var saved = Preferences.Get("ScannerPort", "");
            // A saved port is selected only if it is still in the current list. Otherwise nothing
            // is selected, and saving requires a fresh choice.
            if (!string.IsNullOrEmpty(saved) && ports.Contains(saved))
                PortPicker.SelectedItem = saved;
        }

        // Обработчик кнопки обновления списка портов
        private void OnRefreshClicked(object sender, EventArgs e)
        {
            LoadPorts();
        }

        // Обработчик кнопки сохранения и запуска
        private async void OnStartClicked(object sender, EventArgs e)
        {
            // Получаем выбранный порт
            if (PortPicker.SelectedItem is not string port)
            {
                // If no port is selected, nothing is stored and the page stays open.
                await DisplayAlertAsync("Ошибка", "Выберите COM-порт", "OK");
                return;
            }

            // Сохраняем выбранный порт
            Preferences.Set("ScannerPort", port);
            (Handler?.MauiContext?.Services.GetService(typeof(Services.ScannerInitializerService)) as Services.ScannerInitializerService)?.Init();

            await DisplayAlertAsync("OK", $"Сохранено: {port}", "OK");
            // The page closes only after the confirmation alert has been dismissed.
            await Navigation.PopModalAsync();
        }
    }
