/*
 * Code-behind for a settings page that loads and saves the site's delivery policy through
 * ApiServices and mirrors its fields in switches and entries. On appearing, the page checks view
 * rights, applies edit rights to the controls, then loads the policy through RefreshAsync until a
 * load succeeds. BeginOperation and FinishOperation share _operationBusy and
 * _disabledButtonStates: the first records each animated button's enabled state and disables it,
 * and the second restores those states and shows a notice. ShowNotice gives each notice its own
 * CancellationTokenSource, so a newer notice cancels the older one's auto-hide timer.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class SiteDeliverySettingsPage : ContentPage
{
    private readonly ApiServices _api = new();
    private bool _isLoading;
    /// <summary>
    /// Set right after a successful policy fetch, so OnAppearing retries the load on every
    /// appearance until one fetch succeeds.
    /// </summary>
    private bool _initialDataLoaded;
    /// <summary>
    /// True from BeginOperation until FinishOperation; it blocks nested operations and keeps
    /// HideNoticeAsync from hiding the banner.
    /// </summary>
    private bool _operationBusy;
    private CancellationTokenSource? _noticeCancellation;
    private readonly HashSet<Button> _animatedButtons = [];
    /// <summary>
    /// Enabled state of each button captured when an operation disabled it, so FinishOperation
    /// restores it rather than enabling everything.
    /// </summary>
    private readonly Dictionary<Button, bool> _disabledButtonStates = [];
    /// <summary>
    /// Last applied layout mode, so the grid is rebuilt only when the width crosses the threshold.
    /// </summary>
    private bool _isCompactLayout;

    public SiteDeliverySettingsPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        WireButtonAnimations(PageContainer);
        // Applied in the constructor as well, so edit controls are already locked before
        // OnAppearing runs.
        ApplyAccess();
    }

    /// <summary>
    /// Viewing needs both the AppAccess grant and the stored "UserMode" preference equal to "work",
    /// ignoring case; a missing preference reads as empty and fails.
    /// </summary>
    private static bool CanViewSite()
        => AppAccess.CanView("SI")
           && string.Equals(Preferences.Default.Get("UserMode", string.Empty),
                "work", StringComparison.OrdinalIgnoreCase);

    private static bool CanEditSite()
        => CanViewSite() && AppAccess.CanEdit("SI");

    private static void SetNavigationBar(Page page)
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(page, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(page, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Without view rights, ApplyAccess still runs so the edit controls stay locked, and no
        // load is attempted.
        if (!CanViewSite())
        {
            ApplyAccess();
            StatusLabel.Text = "Недостаточно прав для управления сайтом.";
            ShowNotice("Недостаточно прав для этого раздела", false);
            return;
        }

        ApplyAccess();
        // With showProgress true, RefreshAsync never rethrows, so this async void override does
        // not raise load errors.
        if (!_initialDataLoaded)
            await RefreshAsync(showProgress: true);
    }

    private void ApplyAccess()
    {
        bool canEdit = CanEditSite();
        CdekSaveButton.IsEnabled = canEdit;
        CdekResetButton.IsEnabled = canEdit;
        CdekFreeSwitch.IsEnabled = canEdit;
        CdekAutoShipmentSwitch.IsEnabled = canEdit;
        CdekMinOrderEntry.IsReadOnly = !canEdit;
        CdekMaxWeightEntry.IsReadOnly = !canEdit;
    }

    /// <summary>
    /// Error handling depends on who owns the banner. If this call started the operation,
    /// FinishOperation reports the failure. If showProgress is false, the exception goes back to
    /// the caller. If progress was wanted but another operation was already running, only a notice
    /// is shown.
    /// </summary>
    private async Task RefreshAsync(bool showProgress = true)
    {
        if (_isLoading) return;
        var started = showProgress && !_operationBusy &&
                      BeginOperation("Обновляем раздел сайта…");
        _isLoading = true;
        try
        {
            await LoadCdekAsync();
            // Copies the status text that LoadCdekAsync just chose into the page-level status
            // label.
            StatusLabel.Text = CdekPolicyStatus.Text;
            if (started)
                FinishOperation(true, "Данные обновлены");
        }
        catch (Exception ex)
        {
            if (started)
                FinishOperation(false, ex.Message);
            else if (!showProgress)
                throw;
            else
                ShowNotice("Ошибка загрузки: " + ex.Message, false);
        }
        finally { _isLoading = false; }
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // A width of zero or less means the page has not been measured yet.
        if (Width <= 0) return;
        // For example, a width of 800 gives one star column with the reset button on a second row,
        // while 900 puts both buttons side by side in auto columns.
        var compact = Width < 840;
        if (compact == _isCompactLayout) return;

        _isCompactLayout = compact;
        CdekActionsGrid.ColumnDefinitions = compact
            ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
            : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto));
        CdekActionsGrid.RowDefinitions = compact
            ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto))
            : new RowDefinitionCollection(new RowDefinition(GridLength.Auto));

        // Both positions are set in either mode, so switching back from compact restores the
        // side-by-side placement.
        Grid.SetColumn(CdekSaveButton, 0);
        Grid.SetColumn(CdekResetButton, compact ? 0 : 1);
        Grid.SetRow(CdekSaveButton, 0);
        Grid.SetRow(CdekResetButton, compact ? 1 : 0);
    }

    /// <summary>
    /// Recurses through Border, ScrollView and ContentView content and through Layout children. The
    /// HashSet add stops a button from being subscribed twice.
    /// </summary>
    private void WireButtonAnimations(IView? view)
    {
        if (view is null) return;
        if (view is Button button)
        {
            if (!_animatedButtons.Add(button))
                return;
            // A button registered while an operation runs is disabled and recorded, so
            // FinishOperation re-enables it like the others.
            if (_operationBusy)
            {
                _disabledButtonStates[button] = button.IsEnabled;
                button.IsEnabled = false;
            }
            button.Pressed += (_, _) =>
            {
                // A disabled button does not shrink, but Released always scales it back to 1.
                if (!button.IsEnabled) return;
                button.ScaleTo(0.965, 85, Easing.CubicOut);
            };
            button.Released += (_, _) => button.ScaleTo(1, 115, Easing.CubicOut);
            return;
        }
        if (view is Border border) { WireButtonAnimations(border.Content); return; }
        if (view is ScrollView scellView) { WireButtonAnimations(scellView.Content); return; }
        if (view is ContentView contentView) { WireButtonAnimations(contentView.Content); return; }
        if (view is Layout layout)
            foreach (var child in layout.Children) WireButtonAnimations(child);
    }

    private void UnregisterAnimatedButtons(IView? view)
    {
        if (view is null) return;
        if (view is Button button)
        {
            _animatedButtons.Remove(button);
            _disabledButtonStates.Remove(button);
            return;
        }
        if (view is Border border) { UnregisterAnimatedButtons(border.Content); return; }
        if (view is ScrollView scellView) { UnregisterAnimatedButtons(scellView.Content); return; }
        if (view is ContentView contentView) { UnregisterAnimatedButtons(contentView.Content); return; }
        if (view is Layout layout)
            foreach (var child in layout.Children) UnregisterAnimatedButtons(child);
    }

    /// <summary>
    /// Returns false and changes nothing if an operation is already running, so a caller that gets
    /// false must not call FinishOperation.
    /// </summary>
    private bool BeginOperation(string message)
    {
        if (_operationBusy) return false;

        _operationBusy = true;
        PageContainer.InputTransparent = true;
        // Cancels any pending auto-hide so the progress banner stays visible for the whole
        // operation.
        _noticeCancellation?.Cancel();
        OperationBanner.IsVisible = true;
        OperationBanner.BackgroundColor = Color.FromArgb("#E6F3F5");
        OperationBanner.Stroke = new SolidColorBrush(Color.FromArgb("#B9D8DE"));
        OperationMessage.Text = message;
        OperationMessage.TextColor = Color.FromArgb("#345A66");
        OperationSpinner.IsVisible = true;
        OperationSpinner.IsRunning = true;

        _disabledButtonStates.Clear();
        foreach (var button in _animatedButtons)
        {
            _disabledButtonStates[button] = button.IsEnabled;
            button.IsEnabled = false;
            // Resets scale in case a press animation left the button shrunk when it was disabled.
            button.Scale = 1;
        }
        return true;
    }

    private void FinishOperation(bool success, string message)
    {
        _operationBusy = false;
        PageContainer.InputTransparent = false;

        // Restores each recorded state, so a button that was disabled before the operation stays
        // disabled.
        foreach (var state in _disabledButtonStates)
            state.Key.IsEnabled = state.Value;
        _disabledButtonStates.Clear();

        ShowNotice(message, success);
    }

    private void ShowNotice(string message, bool success = true)
    {
        // The previous source is cancelled before disposal, so its HideNoticeAsync ends through
        // OperationCanceledException.
        _noticeCancellation?.Cancel();
        _noticeCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _noticeCancellation = cancellation;

        OperationSpinner.IsRunning = false;
        OperationSpinner.IsVisible = false;
        OperationBanner.BackgroundColor = Color.FromArgb(success ? "#E7F6EC" : "#FCE9E6");
        OperationBanner.Stroke = new SolidColorBrush(Color.FromArgb(success ? "#B5D9C1" : "#E6B4AC"));
        OperationMessage.TextColor = Color.FromArgb(success ? "#31503C" : "#813F39");
        OperationMessage.Text = (success ? "✓  " : "!  ") + message;
        OperationBanner.IsVisible = true;
        StatusLabel.Text = message;
        _ = HideNoticeAsync(cancellation);
    }

    /// <summary>
    /// Waits 4.2 seconds, then hides the banner only if this notice is still the current one and no
    /// operation has started in the meantime.
    /// </summary>
    private async Task HideNoticeAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(4200, cancellation.Token);
            if (ReferenceEquals(_noticeCancellation, cancellation) && !_operationBusy)
                OperationBanner.IsVisible = false;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The action returns the success message. On failure, the error appears both in the banner and
    /// in an alert dialog.
    /// </summary>
    private async Task ExecuteOperationAsync(string progress, Func<Task<string>> action, string failureTitle)
    {
        if (!BeginOperation(progress)) return;
        try
        {
            FinishOperation(true, await action());
        }
        catch (Exception ex)
        {
            FinishOperation(false, failureTitle + ": " + ex.Message);
            await DisplayAlert(failureTitle, ex.Message, "ОК");
        }
    }

    /// <summary>
    /// Null policy fields fall back to defaults: switches off, and 3000 and 1000 shown as
    /// thresholds. The label is set before the error is rethrown, so callers still see the failure.
    /// </summary>
    private async Task LoadCdekAsync()
    {
        try
        {
            CdekPolicyStatus.Text = "Загрузка условий доставки…";
            var policy = await _api.GetSiteCdekPolicyAsync();
            _initialDataLoaded = true;
            CdekFreeSwitch.IsToggled = policy.OverrideEnabled ?? false;
            CdekAutoShipmentSwitch.IsToggled = policy.AutoShipmentEnabled ?? false;
            // Comparing with true treats a null setting the same as disabled.
            CdekAutoShipmentHint.Text = policy.AutoShipmentEnabled == true
                ? "Включено. Отправления создаются после полного подтверждения оплаты, если СДЭК доступен."
                : "Выключено. Чтобы изменить настройку, переключите и сохраните условия.";
            CdekMinOrderEntry.Text = (policy.OverrideMinOrderRub ?? 3000).ToString();
            CdekMaxWeightEntry.Text = (policy.OverrideMaxWeightGrams ?? 1000).ToString();
            // Whether OverrideEnabled has a value decides which of the two status texts appears,
            // independent of its true or false value.
            CdekPolicyStatus.Text = policy.OverrideEnabled.HasValue
                ? "Условия из приложения действуют вместо настроек .env. Экстренное отключение в .env имеет приоритет."
                : "Действуют настройки .env сайта. Отображаются примеры порогов; сохраните, чтобы задать свои.";
        }
        catch (Exception ex) { CdekPolicyStatus.Text = "Не удалось загрузить настройки: " + ex.Message; throw; }
    }

    private async void CdekSave_Clicked(object? s, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI")) return;

        // For example, "0", "abc" or "2500000" make minValid false; "2500" passes.
        bool minValid = int.TryParse(CdekMinOrderEntry.Text, out int minOrder) &&
                        minOrder is >= 1 and <= 2_000_000;
        bool weightValid = int.TryParse(CdekMaxWeightEntry.Text, out int maxWeight) &&
                           maxWeight is >= 1 and <= 30_000;

        // Invalid values block saving only when the free switch is on. With it off, an invalid
        // field is sent as null instead. For example, a weight of "40000" is rejected with the
        // switch on but saved as null with it off.
        if (CdekFreeSwitch.IsToggled && (!minValid || !weightValid))
        {
            CdekPolicyStatus.Text =
                "Для включения укажите сумму от 1 до 2 000 000 ₽ и вес от 1 до 30 000 г.";
            return;
        }

        try
        {
            // Nothing is reloaded after saving, so the controls keep the values just entered.
            await _api.SaveSiteCdekPolicyAsync(new SiteCdekPolicyModel
            {
                OverrideEnabled = CdekFreeSwitch.IsToggled,
                OverrideMinOrderRub = minValid ? minOrder : null,
                OverrideMaxWeightGrams = weightValid ? maxWeight : null,
                AutoShipmentEnabled = CdekAutoShipmentSwitch.IsToggled
            });
            CdekPolicyStatus.Text = "Настройки доставки и создания отправлений сохранены.";
        }
        catch (Exception ex) { CdekPolicyStatus.Text = "Не удалось сохранить: " + ex.Message; }
    }

    private async void CdekReset_Clicked(object? s, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI")) return;
        try
        {
            // Sends a freshly constructed model, then reloads so the controls show what the server
            // now returns.
            await _api.SaveSiteCdekPolicyAsync(new SiteCdekPolicyModel());
            await LoadCdekAsync();
            // Overwrites the status text LoadCdekAsync set. If the reload fails, the catch below
            // replaces its error text instead.
            CdekPolicyStatus.Text = "Переопределения сброшены. Действует .env сайта.";
        }
        catch (Exception ex) { CdekPolicyStatus.Text = "Не удалось сбросить настройки: " + ex.Message; }
    }
}
