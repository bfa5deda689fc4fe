using System;
using System.Linq;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;


namespace BrireLor.DopPages
{
    /// <summary>
    /// Страница для сканирования штрихкодов с помощью камеры устройства
    /// Использует ZXing для распознавания штриходов
    /// </summary>
    public partial class BarcodeScannerPage : ContentPage
    {
        // Делегат для передачи отсканированного штрихкода обратно в основной экран
        public Action<string> BarcodeFound;

        // Флаг, что штрихкод уже обработан
        private bool _scanCompleted;

        // Конструктор страницы
        public BarcodeScannerPage()
        {
            // InitializeComponent must run first, because UpdateScanFrame writes to ScanFrame and
            // the camera options go to the camera, and both are created from the XAML.
            InitializeComponent();

            // Обновляем размер рамки под размер экрана
            UpdateScanFrame();
            // Each page instance reports at most one barcode. The flag stays set for the life of
            // the page, and a new scan needs a new page.
            _scanCompleted = false;

            // Настройки сканера
            camera.Options = new BarcodeReaderOptions
            {
                AutoRotate = true,
                Multiple = false
            };
        }

        // Обработчик события, когда камера распознала штрихкод
        void OnBarcodesDetected(object sender, BarcodeDetectionEventArgs e)
        {
            // Если штрихкод уже был обработан ничего не делаем
            if (_scanCompleted)
                return;

            // Берем первый найденный результат (если их несколько)
            var result = e.Results?.FirstOrDefault();

            // Если результата нет выходим
            if (result == null)
                return;

            // Получаем значение штрихкода
            var code = result.Value;

            // Если пришла пустая строка игнорируем и выходим
            if (string.IsNullOrWhiteSpace(code))
                return;

            // Помечаем что штрихкод уже обработан
            _scanCompleted = true;

            // Останавливаем распознавание чтобы не обрабатывало второй раз
            camera.IsDetecting = false;

            // Все дальнейшие действия выполняем в главном UI-потоке
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Передаем отсканированный код в вызвавший экран
                BarcodeFound?.Invoke(code.Trim());

                // Закрываем страницу сканера
                await Navigation.PopAsync();
            });
        }

        // Вызывается когда страница получает реальный размер экрана
        protected override void OnSizeAllocated(double width, double height)
        {
            // The frame is sized from the main display info, not from the width and height passed
            // in. This call re-reads that info whenever the page layout changes, for example on
            // rotation.
            base.OnSizeAllocated(width, height);

            // Пересчитываем рамку сканирования
            UpdateScanFrame();
        }

        // Обновление размера рамки под текущий экран
        private void UpdateScanFrame()
        {
            // Получаем информацию о экране устройства
            var displayInfo = DeviceDisplay.MainDisplayInfo;

            // Ширина экрана в dp
            var screenWidth = (float)(displayInfo.Width / displayInfo.Density);

            // Высота экрана в dp
            var screenHeight = (float)(displayInfo.Height / displayInfo.Density);

            // Sizes are in device-independent units. A 1080-pixel-wide display at density 2.75 is
            // about 392.7 dp wide, which takes the narrow branch and gives a frame about 294.5 dp
            // wide.
            float frameWidth;
            float frameHeight;

            // Если экран шире 600dp рамка занимает меньшую долю ширины
            if (screenWidth > 600)
            {
                // Above 600 dp, both the width and height shares change, so the frame is
                // relatively narrower but taller.
                frameWidth = screenWidth * 0.55f;
                frameHeight = screenHeight * 0.30f;
            }

            // Если экран уже то рамка занимает большую долю ширины
            else
            {
                frameWidth = screenWidth * 0.75f;
                frameHeight = screenHeight * 0.22f;
            }

            // Устанавливаем размер рамки сканирования
            ScanFrame.WidthRequest = frameWidth;
            // The Auto row and column of the overlay grid take this requested size, so the dark
            // boxes fill the rest of the screen around the frame.
            ScanFrame.HeightRequest = frameHeight;
        }
    }
}
