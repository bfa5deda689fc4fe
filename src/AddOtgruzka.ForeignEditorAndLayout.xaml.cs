using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Threading;
using System.Threading.Tasks;
#if FOREIGN_SHIPMENT_EDITOR
using BrireLor.ViewModels;
using CandeleAPI.Modules;
using CandeleAPI.Services;
using CandeleAPI.Models;
#endif
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Linq;
using ZXing.Net.Maui;
using BrireLor.Services;

namespace BrireLor;

public partial class AddOtgruzka : ContentPage, INotifyPropertyChanged
{
#if FOREIGN_SHIPMENT_EDITOR // another app's shipment-document editor, not built (README, "Out of the build")
    private CancellationTokenSource _scanCts;
    private bool _isCancelling = false;
    private bool _isProcessingBarcode = false;
    private string _lastCameraBarcode = null;
    private DateTime _lastCameraTime = DateTime.MinValue;

    /// <summary>
    /// ReceiptCount sums Count over the rows, while UnitCount sums Qnt.
    /// </summary>
    private int ReceiptCount => Receipts.Sum(r => r.Count);   // количество чеков
    private int UnitCount => Receipts.Sum(r => r.Qnt);                 // количество штук


    public AddOtgruzka()
    {
        InitializeComponent();


        // Подписка на закрытие камеры
        MessagingCenter.Subscribe<CameraPage>(this, "CameraOff", async (sender) =>
        {
            // Отменяем задачу (если вдруг ещё работает) — но теперь она завершается сама
            _scanCts?.Cancel();
            // The short pause lets the camera page finish closing before focus returns to the
            // barcode entry.
            await Task.Delay(50);
            if (BarcodeEntry != null)
                BarcodeEntry.Focus();
        });

        // Only warehouses of type "Main" can be chosen as the source.
        Skladi1.Clear();
        foreach (var skl in ApiService.dataSprav.StoksList)
        {
            if (skl.NameType == "Main")
                Skladi1.Add(skl);
        }
        // При изменении склада "Откуда" — подгружать документы
        if (SkladFrom != null)
            SkladFrom.SelectedIndexChanged += (s, e) =>
            {
                SetStatus("Подгружаю отгрузки...", loading: true);
                _ = LoadOtgr();
            };

        // стоимость
        PriceSlider.Minimum = Settings.Data.isOpt ? 0.0 : 1.0;
        PriceSlider.Maximum = Settings.Data.isOpt ? 1.0 : 0.0;
        PriceSlider.Value = Settings.Data.isOpt ? 0.0 : 1.0;

        // The page stays invisible until Loaded, when AnimatePageRootIn fades it in.
        PageRoot.Opacity = 0;
        PageRoot.Loaded += async (s, e) => await AnimatePageRootIn();

        _ = Initedit(0);
    }




    public int LastDocId { get; set; } = 0;
    public int NumberDoc { get; set; } = 1;
    public DateTime DOtgr { get; set; } = DateTime.Now;
    public string GuidSource { get; set; } = string.Empty;

    private List<Contragent> _contragents = new();
    public List<Contragent> Contragents { get => _contragents; set => SetProperty(ref _contragents, value); }
    private List<Models.Stoks> _skladi1 = new();
    public List<Models.Stoks> Skladi1 { get => _skladi1; set => SetProperty(ref _skladi1, value); }
    private List<Models.Stoks> _skladi2 = new();
    public List<Models.Stoks> Skladi2 { get => _skladi2; set => SetProperty(ref _skladi2, value); }

    private List<ProductRes> _productSearchResults = new();
    public List<ProductRes> ProductSearchResults { get => _productSearchResults; set => SetProperty(ref _productSearchResults, value); }

    private List<Otgruzka> _receipts = new();
    public List<Otgruzka> Receipts { get => _receipts; set => SetProperty(ref _receipts, value); }

    private System.Text.StringBuilder _barcodeBuffer = new();
    private CancellationTokenSource _typingCts;
    private const int MinBarcodeLength = 3;

    public int Numpocket { get; set; } = 1;


    private void BarcodeEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Новый ввод — сигнализируем существующей задаче об отмене
        _typingCts?.Cancel();
        _typingCts = new CancellationTokenSource();
        var cts = _typingCts;

        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Debounce for typed input: each keystroke cancels the previous wait, so only text
            // left unchanged for 350 ms gets this far. A cancel during the delay throws inside
            // this task, and a cancel just after it is caught by the next check.
            await Task.Delay(350, cts.Token);          // ждём паузы в наборе
            if (cts.IsCancellationRequested) return;    // ввод продолжился — выходим

            if (string.IsNullOrEmpty(e.NewTextValue) || e.NewTextValue.Length < MinBarcodeLength)
                return;

            // The text is processed only if the entry still has focus and still holds exactly this
            // text. Older pending tasks whose text has since changed drop out here.
            if (IsEntryFocused() && string.Equals(BarcodeEntry.Text, e.NewTextValue, StringComparison.Ordinal))
                await ProcessBarcodeInput(e.NewTextValue);
        });
    }

    private bool IsEntryFocused() => BarcodeEntry?.IsFocused == true;

    private void BarcodeEntry_Completed(object sender, EventArgs e)
    {
        _typingCts?.Cancel();
        var text = BarcodeEntry?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        _ = ProcessBarcodeInput(text);
    }

    // ---- Обработка ввода штрихкода ----

    private async Task ProcessBarcodeInput(string barcode)
    {
        await Task.Delay(100);

        // Отменяем предыдущий поиск
        _receiptScanCts?.Cancel();
        _receiptScanCts = new CancellationTokenSource();

        await FindElement(barcode, _receiptScanCts.Token);
    }

    /// <summary>
    /// Только меняет курсор строке с указанным штрихкодом.
    /// Никаких изменений количества — только Numpocket.
    /// </summary>
    private void SetReceiptCursor(string barcode)
    {
        // Ищем строку, штрихкод которой совпадает с введённым значением
        var found = Receipts.FirstOrDefault(r =>
            !string.IsNullOrWhiteSpace(r.Barcode) &&
            r.Barcode.Equals(barcode, StringComparison.OrdinalIgnoreCase));

        if (found == null) return;

        Numpocket = found.Numpocket;
    }

    private void CameraClicked(object? sender, EventArgs e)
    {
        MessagingCenter.Send(this, "CameraTapped");
    }


    private async void CameraScan_BarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        if (_isCancelling)
            return;

        var barcode = e.Results?.FirstOrDefault()?.Value;
        if (string.IsNullOrEmpty(barcode))
            return;

        // Защита от дублей
        var now = DateTime.Now;
        // The same barcode seen again by the camera within 1500 ms is ignored. The time is
        // refreshed on every accepted read, so a code held in view is taken once, not once per
        // frame.
        if (barcode == _lastCameraBarcode &&
            (now - _lastCameraTime).TotalMilliseconds < 1500)
            return;

        _lastCameraBarcode = barcode;
        _lastCameraTime = now;

        // Reads arriving while one is still being processed are dropped, not queued. They have
        // already updated the duplicate fields above.
        if (_isProcessingBarcode)
            return;

        // Проверяем, что открыта страница отгрузки
        var currentDoc = App.Current?.Windows[0].Page?.Navigation?.NavigationStack?.LastOrDefault()
                         as AddOtgruzka;
        // If this page is not on top of the navigation stack, the scan is thrown away and the
        // camera modal is closed. _isCancelling is set first so detections arriving during the pop
        // are ignored.
        if (currentDoc == null)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                _isCancelling = true;
                await (App.Current.MainPage as NavigationPage)?.Navigation.PopModalAsync();
            });
            return;
        }

        _isProcessingBarcode = true;
        try
        {
            // Пробуем найти как товар/штрихкод
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Пытаемся взять штрихкод
                await ProcessBarcodeInput(barcode.Trim());
            });

            // A camera scan adds at most one product, and then the modal closes. The flag goes up
            // before the pop for the same reason as above.
            _isCancelling = true;
            await (App.Current.MainPage as NavigationPage)?.Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CameraScan_BarcodesDetected] {ex.Message}");
        }
        finally
        {
            _isProcessingBarcode = false;
        }
    }

    public async Task FindElement(string barcode, CancellationToken ct)
    {
        try
        {
            await Task.Yield();
            ct.ThrowIfCancellationRequested();

            Stoks stks;
            // A SelectedIndex of -1 throws here. The general catch below logs it and nothing is
            // added.
            stks= Skladi1.ToList()[SkladFrom.SelectedIndex];
            var skladId = stks != null ? stks.Id : 0;
            var resultList = await ApiService.Client.GetProductWithBarcode(barcode, Settings.Data.PriceType,skladId.ToString());
            ct.ThrowIfCancellationRequested();

            // Если по штрихкоду ничего не найдено — ищем по имени
            if (resultList == null || resultList.Count == 0)
            {
                // When the barcode lookup returns nothing, the same text is searched again as a
                // product name. It is passed as both search arguments.
                resultList = await ApiService.Client.GetProductNames(barcode, ApiService.Settings.Data.PriceType, barcode, stks != null ? stks.Id.ToString() : "");
                ct.ThrowIfCancellationRequested();
            }

            // Берём первый найденный товар как ProductRes
            var first = resultList.FirstOrDefault();
            if (first == null)
            {
                return;
            }

            // The new row is numbered Receipts.Count + 1. Numpocket takes whatever AddDetails
            // returns and is used below as a 1-based position: a value of 3 scrolls to item index
            // 2.
            Numpocket = Otgruzka.AddDetails(new Otgruzka()
            {
                Numpocket = Receipts.Count() + 1,
                IdSource = first.Guid.ToString(),
                NameSource = first.Name,
                Qnt = 1,
                Price = first.Price,
                Barcode = first.Barcode,
                Id = LastDocId + 1,
                Code = first.Code,
                CountPerPack = first.countPerPack,
                GroupSource = first.Folder
            }, Receipts.ToList());

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                SetTotalSum();
                SetLableCount();
                ReceiptList.ScrollTo(Numpocket-1, 0, ScrollToPosition.Start, true);
            });
        }
        catch (OperationCanceledException)
        {
            // ничего
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AddOtgruzka] FindElement exception: {ex}");
        }
    }

    Thickness _currentPadding = new Thickness(1);

    // Переключение типа цены и пересчёт цен в чеке
    private async void PriceSlider_ValueChanged(object? sender, Microsoft.Maui.Controls.ValueChangedEventArgs e)
    {
        try
        {
            // Обновляем UI в реальном времени (как раньше)
            PriceSlider.Value = Math.Round(PriceSlider.Value);

            if ((int)PriceSlider.Maximum == 1)
            {
                // 20 / 2 is integer division, giving 10. Example: Value 1 and Width 200 give a
                // left padding of 1 * 100 - 10 = 90.
                _currentPadding = new Thickness(PriceSlider.Value * (PriceSlider.Width / 2) - 20 / 2, 0);
            }
            else
            {
                // Example: Value 0 and Width 200 give a left padding of -10 and a right padding of
                // (1 - 0) * 100 - 10 = 90.
                _currentPadding = new Thickness(PriceSlider.Value * (PriceSlider.Width / 2) - 20 / 2, 0, (1 - PriceSlider.Value) * (PriceSlider.Width / 2) - 20 / 2, 0);
            }

            // Value 0 means wholesale: PriceType 0 and isOpt true. Any other value means PriceType
            // 1.
            Settings.Data.PriceType = PriceSlider.Value == 0 ? 0 : 1;
            Settings.Data.isOpt = Settings.Data.PriceType == 0;

            // Обновляем все цены в чеке
            foreach (var receipt in Receipts)
            {
                // Each row is re-priced with its own retried request. A row whose response is null
                // or empty keeps its previous prices, and the total is recomputed only after all
                // rows are done.
                var prod = await App.resilienceService.ExecuteWithRetryAsync(
                    ct => ApiService.Client.GetProduct(receipt.IdSource, Settings.Data.PriceType));

                if (prod != null && prod.Count > 0)
                {
                    receipt.Price = prod[0].Price;
                    receipt.RetailPrice = prod[0].RetailPrice;
                    receipt.PriceOpt = prod[0].PriceOpt;
                }
            }

            SetTotalSum();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Ошибка в PriceSlider_DraggingCompleted: {ex.Message}");
        }
    }

    // Анимация появления документа с проверкой доступности элемента
    private async Task AnimatePageRootIn()
    {
        try
        {
            // Убеждаемся, что страница уже полностью загружена
            await Task.Delay(10);

            // Проверяем доступность элемента
            if (PageRoot == null || !PageRoot.IsLoaded)
            {
                // Если элемент еще не готов, ждем немного
                await Task.Delay(200);

                // Если все еще не готов, пишем в лог
                if (PageRoot == null || !PageRoot.IsLoaded)
                {
                    System.Diagnostics.Debug.WriteLine("PageRoot не готов для анимации");
                }
            }

            // Начальное состояние: сдвиг вправо и прозрачность
            PageRoot.Opacity = 0;
            PageRoot.TranslationX = 30;

            // Анимация: плавное появление с сдвигом
            await Task.WhenAll(
                PageRoot.FadeToAsync(1, 250, Easing.CubicOut),
                PageRoot.TranslateToAsync(0, 0, 250, Easing.CubicOut)
            );
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Ошибка при анимации PageRoot: {ex.Message}");
            // Резервный вариант: показываем страницу без анимации
            try
            {
                // Without this the page could stay at opacity 0 after a failed animation.
                if (PageRoot != null)
                    PageRoot.Opacity = 1;
            }
            catch { }
        }
    }

    // Анимация выхода документа через shrink с проверкой доступности элемента
    protected override async void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        try
        {
            // The subscriptions are removed before the exit animation. The base call runs only
            // after the animation has finished or failed.
            MessagingCenter.Unsubscribe<CameraPage>(this, "CameraOff");
            MessagingCenter.Unsubscribe<CameraPage, string>(this, "ProductScanned");

            if (PageRoot != null)
            {
                await Task.Delay(0);

                await Task.WhenAll(
                    PageRoot.FadeToAsync(0, 250, Easing.CubicIn),
                    PageRoot.ScaleYToAsync(0, 250, Easing.CubicIn));


            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Ошибка при анимации выхода: {ex.Message}");
        }
        // Продолжаем обычный процесс навигации
        base.OnNavigatingFrom(args);
    }

    int LastEdit = 0;
    private async Task Initedit(int edit)
    {
        LastEdit = edit;
        if (edit == 0)
        {
            Otgruzka.Initialize();
            // Устанавливаем начальные значения для нового документа
            Receipts = Otgruzka.Receipts;
            DOtgr = DateTime.Today;
            dOtgr.Date = DOtgr;
            SetTotalSum();
            SetLableCount();
        }
        else
        {
            Title = "Редактировать отгрузку";
            var otgruzka = await App.resilienceService.ExecuteWithRetryAsync(
                ct => ApiService.Client.GetDocumentPlus(edit));

            // When the document has no details, the page keeps its current rows and LastDocId
            // stays unchanged.
            if (otgruzka.ListDetails.Count > 0)
            {
                LastDocId = edit;

                var detList = otgruzka.ListDetails;
                Otgruzka.Initialize(detList);
                Receipts = Otgruzka.Receipts;
                DOtgr = otgruzka.Date ?? DateTime.Today;
                NumberDoc = otgruzka.Num;
                dOtgr.Date = DOtgr;
            }
        }
        // Selecting the source here raises SelectedIndexChanged, which runs LoadOtgr. LoadOtgr
        // rebuilds Skladi2 and clears the target, so the target choice below may be overwritten by
        // it.
        SkladTo.SelectedIndex = 0;

        SkladFrom.SelectedIndex = 0;
        foreach (var st in Skladi1)
        {
            // The saved source warehouse is picked if it is in the list; otherwise index 0 stays
            // selected.
            if (st.Id == Settings.Data.skladFrom)
            {
                SkladFrom.SelectedItem = st;
            }
        }
        SkladTo.SelectedIndex = 0;
        // The saved target is restored only when editing, and it is matched against Skladi1, the
        // source list.
        if (edit > 0)
            foreach (var st in Skladi1)
            {
                if (st.Id == Settings.Data.skladTo)
                {
                    SkladTo.SelectedItem = st;
                }
            }

        ClearStatus();
        NotifySelectionChanged();
        if (BarcodeEntry != null)
            BarcodeEntry.Focus();
    }

    async Task LoadOtgr()
    {
        int nSkladFrom;
        try
        {
            if (SkladFrom.SelectedIndex==-1) return;

            nSkladFrom = Skladi1[SkladFrom.SelectedIndex].Id;
            Settings.Data.skladFrom = nSkladFrom;
            await Task.Yield();

            // Устанавливаем список
            Skladi2.Clear();
            // Any warehouse except the source can be a target, including ones that are not "Main".
            foreach (var skl in ApiService.dataSprav.StoksList)
            {
                if (skl.Id != nSkladFrom)
                    Skladi2.Add(skl);
            }
            SkladTo.SelectedIndex = -1;
            SkladTo.SelectedItem = null;

            var otgr = await ApiService.Client.GetOtgr(nSkladFrom, 0, 0);

            if (otgr.Count > 0)
            {
                // Each pass replaces Receipts, so the rows shown are those of the last shipment
                // returned.
                foreach (var ot in otgr)
                {
                    SkladTo.SelectedIndex = Skladi2.FindIndex(s => s.Id == ot.SkladToId);
                    var detList = ot.ListDetails;
                    Otgruzka.Initialize(detList);
                    Receipts = Otgruzka.Receipts;
                }
                Numpocket = 1;
            }
            else
            {
                Otgruzka.Initialize();
                Receipts = Otgruzka.Receipts;
                SkladTo.SelectedIndex = -1;
                SkladTo.SelectedItem = null;
            }

        }
        catch
        {
            // On any failure the page falls back to an empty document with no target warehouse.
            Otgruzka.Initialize();
            Receipts = Otgruzka.Receipts;
            SkladTo.SelectedIndex = -1;
            SkladTo.SelectedItem = null;
        }
        finally
        {
            NotifySelectionChanged();
            if (BarcodeEntry != null) BarcodeEntry.Focus();
            ClearStatus();
        }

    }

    private async void SkladOtgr_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            int idx = SkladFrom.SelectedIndex;
            if (idx < 0 || idx >= Skladi1.Count) return;


            SetStatus("Подгружаю отгрузки...", loading: true);
            await LoadOtgr();
        }
        catch { }
        finally
        {
            ClearStatus();
            UpdateShowDate();
            if (BarcodeEntry != null) BarcodeEntry.Focus();
        }
    }

    private void SkladTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        SetStatus("Перемещаю элементы...", loading: true);
        // The target id comes from Skladi2 at the selected index. If that gives nothing, Skladi1
        // at the same index is used, and 0 is stored if neither list has that index.
        int nskl = (Skladi2.Count > 0 && SkladTo.SelectedIndex >= 0 && SkladTo.SelectedIndex < Skladi2.Count) ? Skladi2[SkladTo.SelectedIndex].Id : 0;
        if (nskl == 0)
            nskl = (Skladi1.Count > 0 && SkladTo.SelectedIndex >= 0 && SkladTo.SelectedIndex < Skladi1.Count) ? Skladi1[SkladTo.SelectedIndex].Id : 0;
        Settings.Data.skladTo = nskl;
        ClearStatus();
        UpdateShowDate();
        if (BarcodeEntry != null)
            BarcodeEntry.Focus();
    }
    private void UpdateShowDate()
    {
        // Если документ уже создан (NumberDoc заполнен) — дату менять нельзя.
        // Если выбран склад "to" — дата фиксируется в момент выбора.
        bool skladTo = (SkladTo.SelectedIndex>-1);
        // The date can be edited only while a target is chosen and NumberDoc is 0.
        _showDate = skladTo && (NumberDoc == 0 || string.IsNullOrEmpty(NumberDoc.ToString()));
        _updateUIDate();
    }

    // ---- Заглушки / простые обработчики ----


        // Обработчик завершения ввода в строке позиции
        private async void OtgrEntrySelected(object sender, EventArgs e)
        {
            // Finishing a quantity edit recalculates the total. Finishing a price edit only
            // removes focus from the price field.
            if (CurrentTypingField == TypingField.Qnt)
            {
                SetTotalSum();
            }
            else if (CurrentTypingField == TypingField.Price)
                RcPrice.Unfocus();
            CurrentTypingField = TypingField.None;
        }
    private void Button_Clicked_3(object sender, EventArgs e)
    {
        // Метод при нажатии на кнопку панели просмотра товара
        if ((string)(sender as Button).StyleId == "btn_minus")
        {
        // Удалить позицию
            int id =(int)(sender as Button).BindingContext;
            if (id == 0) return;
            // Rows are found by the Numpocket stored in the button's BindingContext. An id of 0 is
            // ignored, and First throws if no row has that number.
            Receipts.Remove(Receipts.Where((s)=>s.Numpocket==id).First());

            SetTotalSum();
        }
    }

    private void OtgrEntryUnfocused(object sender, FocusEventArgs e)
    {
        // Preserve moderate behavior: update total when a Receipt field loses focus
        if (sender is View v && v.BindingContext is Otgruzka)
            SetTotalSum();
    }

    private void OtgrEntryFocused(object sender, FocusEventArgs e)
    {
        // Preserve behavior: mark current typing field for qnt
        if (sender is Entry entry && entry.BindingContext is Otgruzka)
        {
            // Only an entry whose StyleId is "qnt" marks the quantity field as being edited.
            if (entry.StyleId is string id && id.Equals("qnt", StringComparison.OrdinalIgnoreCase))
                CurrentTypingField = TypingField.Qnt;
        }
    }

    void infopage(int num)
    {
        if (num == 0) return;
        var p = ReceiptList.Behaviors.FirstOrDefault();
        // The info page opens only when the list's first behavior is InfoPageEvents.
        if (p is InfoPageEvents)
            (p as InfoPageEvents).OpenCurrentInfoPage(ReceiptList, Numpocket);
    }
    private async void OtgrClicked(object sender, EventArgs e)
    {
        // The cashier check runs before the list is disabled. Every later return still passes
        // through finally, which re-enables it.
        if (!await CheckAndOpenCashierIfRequired())
            return;
        ReceiptList.IsEnabled = false;

        try
        {
            if (Receipts.Count == 0) return;

            int numdocbefore = NumberDoc;
            if (!CheckInput()) return;

            Stoks s = Skladi2.ToList()[SkladTo.SelectedIndex];
            // A slider value at or below 0.5 is sent as wholesale, matching PriceType 0 above.
            bool _isOpt = PriceSlider.Value <= 0.5;
            double _curScl = s.CurrentCurrencyPR;

            int skladFromId = Skladi1.ToList()[SkladFrom.SelectedIndex].Id;

            int result = await App.resilienceService.ExecuteWithRetryAsync(
                ct => ApiService.Client.PostOtgruz(Receipts.ToList(),
                    Skladi1.ToList()[SkladFrom.SelectedIndex],
                    Skladi2.ToList()[SkladTo.SelectedIndex],
                    dOtgr, _isOpt, _curScl,
                    LastDocId, NumberDoc, ApiService.dataSprav.StoksList,
                    skladFromId, barcode: GuidSource));

            // -1 from the server means the send failed. The rows stay on the page so the user can
            // send again.
            if (result == -1)
            {
                await DisplayAlert2("", "Ошибка отправки документа", "Ok");
                return;
            }

            // The returned number becomes both the document number and its id for the next send.
            NumberDoc = result;
            LastDocId = NumberDoc;

            // The document is printed only when its number was -1 before sending and the server
            // returned a positive number.
            if (numdocbefore == -1 && NumberDoc > 0)
            {
                ViewModels.DocumentEdit dv = new(new());
                await dv.PrintDoc(NumberDoc, dtZap: dOtgr, nDoc: 5);
            }

            await Task.Delay(300);
            await ResetDocumentAfterSuccess();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("My GetDocoment Infin_SelectedIndexChanged err " + ex.Message);
        }
        finally
        {
            ReceiptList.IsEnabled = true;
        }

    }

    private void OnPressed(object? sender, EventArgs e)
    {
        if (sender is Button)
            (sender as Button).Opacity = 0.3;
        else
            (sender as ImageButton).Opacity = 0.3;
    }

    private void OnReleased(object? sender, EventArgs e)
    {
        if (sender is Button)
            (sender as Button).Opacity = 1;
        else
            (sender as ImageButton).Opacity = 1;
    }

    // Метод кнопки редактирования

    private async void EditButtonClicked(object sender, EventArgs e)
    {
        try
        {
            var p = Settings.Data.password;
            PasswordGrid.IsVisible = true;
            // With an empty saved password the entry is skipped and the document is reset at once.
            if (p == "")
            {
                PasswordEntryGrid_Completed(null, (EventArgs?)null);
                return;
            }
            DocumentEditPassword.Focus();
            return;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("My Edit Button clicked err: " + ex.Message);
        }

    }
    private async void PasswordEntryGrid_Completed(object? sender, EventArgs e)
    {
        // A null sender means the password was already checked, or that none is set.
        if (sender != null)
        {
            var p = Settings.Data.password;
            if ((sender as Entry).Text != p)
            {
                NoPasswordLabel.IsVisible = true;
                NoPasswordLabel.Text = "Неверный пароль!";
                return;
            }
        }
        PasswordGrid.IsVisible = false;
        NoPasswordLabel.IsVisible = false;
        await ResetDocumentAfterSuccess();
    }

    private void PasswordEntryGrid_Completed(object? sender, TextChangedEventArgs e)
    {
        if (Settings.Data.password == DocumentEditPassword.Text)
        {
            NoPasswordLabel.IsVisible = false;
            DocumentEditPassword.Unfocus();
            // After a matching password, this waits half a second and then runs the completion
            // path on the main thread with a null sender.
            _ = Task.Delay((int)TimeSpan.FromSeconds(0.5).TotalMilliseconds).ContinueWith(t => MainThread.InvokeOnMainThreadAsync(() => PasswordEntryGrid_Completed(null, (EventArgs?)null)));
        }
        else
        {
            NoPasswordLabel.IsVisible = true;

        }
    }

    // ---- Внутренние утилиты ----


    private static string ShortName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "—";
        const int maxLen = 28;
        // Names of up to 28 characters pass through unchanged. A 40-character name becomes its
        // first 27 characters plus "…", 28 in total.
        if (name.Length <= maxLen) return name;
        return name.Substring(0, maxLen - 1) + "…";
    }

    // ---- Ввод количества ----

    private enum TypingField { None, Qnt, Price }
    private TypingField CurrentTypingField { get; set; } = TypingField.None;

    // ---- Статус-бар ----

    public enum StatusMode { Idle, Loading, Found, NotFound }

    private StatusMode _statusMode = StatusMode.Idle;

    // ---- INotifyPropertyChanged ----

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // For the list properties this is reference equality. Changing a list's contents in place,
        // as Skladi1.Clear and Add do, raises no PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
#endif

    // ---- Расширения (оставляем, чтобы кнопка показа итоговой операции/дата:) ----
    private bool _showDate;
    private bool _validateFromTO;

    // ---- Разметка страницы ----

    private AddOtgruzka PageRoot;
    private CollectionView ReceiptList;
    private Slider PriceSlider;
    private Picker SkladFrom;
    private Picker SkladTo;
    private Entry BarcodeEntry;
    private DatePicker dOtgr;
    private Border CameraButton;
    private Border ProductSearchResultsBorder;
    private Label TotalLabel;
    private Grid StatusGrid;
    private Label StatusLabel;
    private ActivityIndicator StatusIndicator;

    private static Shadow CardShadow() => new Shadow
    {
        Brush = Brush.White,
        Opacity = 0.25f,
        Offset = new Point(0, 5),
        Radius = 10f
    };

    private static RoundRectangle CardShape() => new RoundRectangle
    {
        CornerRadius = new CornerRadius(15)
    };

    private void InitializeComponent()
    {
        PageRoot = this;

        var rootGrid = new Grid
        {
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions = { new RowDefinition(GridLength.Star) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            BackgroundColor = Colors.Transparent
        };

        // Фон
        rootGrid.Add(new Image
        {
            Source = ImageSource.FromFile("fonmain.jpg"),
            Aspect = Aspect.AspectFill,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill
        });

        ReceiptList = new CollectionView
        {
            Margin = new Thickness(5),
            BackgroundColor = Colors.Transparent
        };

        // Шапка: тип цены, склады, ввод штрихкода, дата, камера, результаты поиска
        var headerGrid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(new GridLength(6, GridUnitType.Star)), new ColumnDefinition(new GridLength(4, GridUnitType.Star)) },
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(3),
            Padding = new Thickness(5)
        };

        PriceSlider = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            ThumbColor = Colors.BlueViolet
        };
        PriceSlider.ValueChanged += PriceSlider_ValueChanged;

        var priceTypeGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }
        };
        priceTypeGrid.Add(new Label { Text = "Маркет", HorizontalOptions = LayoutOptions.Start, TextColor = Colors.Black }, 0, 0);
        priceTypeGrid.Add(new Label { Text = "Опт", HorizontalOptions = LayoutOptions.End, TextColor = Colors.Black }, 1, 0);

        var priceGrid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            Margin = new Thickness(15),
            HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };
        priceGrid.Add(PriceSlider, 0, 0);
        priceGrid.Add(priceTypeGrid, 0, 1);

        headerGrid.Add(new Border
        {
            StrokeThickness = 0.5,
            StrokeShape = CardShape(),
            Stroke = Brush.White,
            BackgroundColor = Colors.LightYellow,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(5),
            Shadow = CardShadow(),
            Content = priceGrid
        }, 0, 0);

        SkladFrom = new Picker
        {
            BackgroundColor = Colors.White,
            ItemDisplayBinding = new Binding("name"),
            TextColor = Colors.Black,
            Title = "Со склада: ",
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };
        SkladFrom.SelectedIndexChanged += SkladOtgr_SelectedIndexChanged;

        SkladTo = new Picker
        {
            BackgroundColor = Colors.White,
            ItemDisplayBinding = new Binding("name"),
            TextColor = Colors.Black,
            Title = "На склад: ",
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };
        SkladTo.SelectedIndexChanged += SkladTo_SelectedIndexChanged;

        var skladGrid = new Grid
        {
            Padding = new Thickness(7),
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            HorizontalOptions = LayoutOptions.Fill,
            Margin = new Thickness(10),
            BackgroundColor = Colors.Transparent
        };
        skladGrid.Add(SkladFrom, 0, 0);
        skladGrid.Add(SkladTo, 0, 1);

        headerGrid.Add(new Border
        {
            StrokeThickness = 0.5,
            StrokeShape = CardShape(),
            BackgroundColor = Colors.White,
            Stroke = Brush.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(5),
            Shadow = CardShadow(),
            Content = skladGrid
        }, 1, 0);

        var inputGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(4, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star))
            },
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(2),
            Padding = new Thickness(4)
        };
        Grid.SetColumnSpan(inputGrid, 2);

        BarcodeEntry = new Entry
        {
            Placeholder = "Наименование, артикул или штрихкод",
            TextColor = Colors.Black,
            PlaceholderColor = Colors.DarkGray,
            BackgroundColor = Colors.AliceBlue
        };
        BarcodeEntry.TextChanged += BarcodeEntry_TextChanged;
        BarcodeEntry.Completed += BarcodeEntry_Completed;

        var barcodeGrid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(7)
        };
        barcodeGrid.Add(BarcodeEntry);

        inputGrid.Add(new Border
        {
            StrokeThickness = 0.5,
            StrokeShape = CardShape(),
            BackgroundColor = Colors.AliceBlue,
            Stroke = Brush.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(5),
            Shadow = CardShadow(),
            Content = barcodeGrid
        }, 0, 0);

        dOtgr = new DatePicker
        {
            TextColor = Colors.Black,
            BackgroundColor = Colors.AliceBlue,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        var dateGrid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(7)
        };
        dateGrid.Add(dOtgr);

        inputGrid.Add(new Border
        {
            StrokeThickness = 0.5,
            StrokeShape = CardShape(),
            BackgroundColor = Colors.AliceBlue,
            Stroke = Brush.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(5),
            Shadow = CardShadow(),
            Content = dateGrid
        }, 1, 0);

        var cameraTapButton = new Button
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        cameraTapButton.Clicked += CameraClicked;
        cameraTapButton.Pressed += OnPressed;
        cameraTapButton.Released += OnReleased;

        var cameraGrid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(3)
        };
        cameraGrid.Add(new Image
        {
            Source = ImageSource.FromFile("scan_icon.png"),
            BackgroundColor = Colors.Transparent,
            Aspect = Aspect.AspectFit,
            Margin = new Thickness(2)
        });
        cameraGrid.Add(cameraTapButton);

        CameraButton = new Border
        {
            StrokeThickness = 0.5,
            StrokeShape = CardShape(),
            BackgroundColor = Colors.White,
            Stroke = Brush.White,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(2),
            HeightRequest = 45,
            Shadow = CardShadow(),
            Content = cameraGrid
        };
        inputGrid.Add(CameraButton, 2, 0);

        headerGrid.Add(inputGrid, 0, 1);

        var searchResultsLayout = new VerticalStackLayout { Spacing = 6 };
        searchResultsLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ProductSearchResults", source: PageRoot));
        BindableLayout.SetItemTemplate(searchResultsLayout, CreateProductSuggestionTemplate());

        ProductSearchResultsBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#FFF8E7"),
            Stroke = new SolidColorBrush(Color.FromArgb("#E8DFD2")),
            Padding = new Thickness(7),
            Margin = new Thickness(5, 0),
            IsVisible = false,
            Content = searchResultsLayout
        };
        Grid.SetColumnSpan(ProductSearchResultsBorder, 2);
        headerGrid.Add(ProductSearchResultsBorder, 0, 2);

        ReceiptList.Header = headerGrid;
        ReceiptList.ItemTemplate = CreateItemTemplate();

        // Подвал: итог, отгрузка, удаление
        var footerGrid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(new GridLength(7, GridUnitType.Star)), new ColumnDefinition(new GridLength(3, GridUnitType.Star)) },
            BackgroundColor = Colors.Transparent,
            Margin = new Thickness(3),
            Padding = new Thickness(5)
        };

        TotalLabel = new Label
        {
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        };

        var totalGrid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(7)
        };
        totalGrid.Add(TotalLabel);

        var totalBorder = new Border
        {
            StrokeThickness = 0.5,
            StrokeShape = CardShape(),
            Stroke = Brush.White,
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(5),
            Shadow = CardShadow(),
            Content = totalGrid
        };
        Grid.SetColumnSpan(totalBorder, 2);
        footerGrid.Add(totalBorder, 0, 0);

        var shipButton = new Button
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        shipButton.Clicked += OtgrClicked;
        shipButton.Pressed += OnPressed;
        shipButton.Released += OnReleased;

        var shipGrid = new Grid
        {
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(7)
        };
        shipGrid.Add(new Label
        {
            Text = "Отгрузить",
            BackgroundColor = Colors.Transparent,
            TextColor = Colors.Black,
            Margin = new Thickness(2),
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        shipGrid.Add(shipButton);

        footerGrid.Add(new Border
        {
            StrokeThickness = 0,
            StrokeShape = CardShape(),
            BackgroundColor = Colors.LightGreen,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Margin = new Thickness(5),
            Shadow = CardShadow(),
            Content = shipGrid
        }, 0, 1);

        var deleteButton = new Button
        {
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        deleteButton.Clicked += Button_Clicked_3;
        deleteButton.Pressed += OnPressed;
        deleteButton.Released += OnReleased;

        var deleteGrid = new Grid { BackgroundColor = Colors.Transparent };
        deleteGrid.Add(new Image
        {
            Source = ImageSource.FromFile("delete_icon.png"),
            BackgroundColor = Colors.Transparent,
            Aspect = Aspect.AspectFit,
            Margin = new Thickness(14)
        });
        deleteGrid.Add(deleteButton);

        footerGrid.Add(new Border
        {
            StrokeThickness = 0,
            StrokeShape = CardShape(),
            BackgroundColor = Colors.Red,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(5),
            HeightRequest = 60,
            Shadow = CardShadow(),
            Content = deleteGrid
        }, 1, 1);

        ReceiptList.Footer = footerGrid;
        rootGrid.Add(ReceiptList);

        // Статус-бар
        StatusGrid = new Grid
        {
            BackgroundColor = Color.FromArgb("#80000000"),
            Padding = new Thickness(10),
            HorizontalOptions = LayoutOptions.Fill,
            IsVisible = false,
            Opacity = 0
        };

        StatusLabel = new Label
        {
            TextColor = Colors.White,
            LineBreakMode = LineBreakMode.WordWrap,
            MaxLines = 0,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        StatusIndicator = new ActivityIndicator
        {
            IsRunning = false,
            Color = Colors.White,
            WidthRequest = 30,
            HeightRequest = 30
        };

        var statusContent = new Grid
        {
            Padding = new Thickness(7),
            Margin = new Thickness(2),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        statusContent.Add(StatusLabel, 0, 0);
        statusContent.Add(StatusIndicator, 1, 0);

        StatusGrid.Add(new Border
        {
            BackgroundColor = Colors.DarkGray,
            StrokeThickness = 0,
            Padding = new Thickness(5),
            Margin = new Thickness(7),
            MaximumHeightRequest = 150,
            MaximumWidthRequest = 300,
            Shadow = new Shadow
            {
                Brush = Brush.LightGrey,
                Offset = new Point(0, 3),
                Opacity = 0.25f,
                Radius = 10f
            },
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) },
            Content = statusContent
        }, 0, 1);

        rootGrid.Add(StatusGrid);

        Content = rootGrid;
    }
}
