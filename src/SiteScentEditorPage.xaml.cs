/*
 * Edits the scent profile of each published product and the shared list of family, scene and mood
 * options that profiles pick from. Data from three API calls is cached in fields, and every
 * checkbox list is rebuilt from that cache by FillChoices, so reading current checks with
 * CheckedCodes before any rebuild is how unsaved choices survive. Mutating actions run through
 * ExecuteOperationAsync, which disables every registered button and blocks input until the call
 * ends, then shows a banner that hides itself after a delay. Edit controls appear only when
 * CanEditSite passes, and that check is re-run on each render.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.Linq;

namespace BrireLor;

public partial class SiteScentEditorPage : ContentPage
{
    readonly ApiServices _api = new();
    /// <summary>
    /// Every button found by WireButtonAnimations: it gets a press animation and is disabled while
    /// an operation runs. The set stops a button from being subscribed twice.
    /// </summary>
    readonly HashSet<Button> _animatedButtons = new();
    /// <summary>
    /// IsEnabled of each button as it was before the running operation, so FinishOperation can
    /// restore it. It is empty when no operation is running.
    /// </summary>
    readonly Dictionary<Button, bool> _disabledButtonStates = new();
    readonly ObservableCollection<SiteProductOption> _products = new();
    /// <summary>
    /// Cached profiles keyed by product id. When ids repeat, the later profile wins.
    /// </summary>
    readonly Dictionary<long, SiteScentProfileEditorModel> _profiles = new();
    /// <summary>
    /// Options of all three kinds in one list; FillChoices picks them out by the Kind string.
    /// </summary>
    readonly List<SiteScentOptionEditorModel> _taxonomy = new();
    /// <summary>
    /// Re-entry guard so overlapping RefreshAsync calls don't clear the caches mid-load.
    /// </summary>
    bool _isLoading;
    bool _initialDataLoaded;
    bool _operationBusy;
    /// <summary>
    /// Belongs to the newest notice only; HideNoticeAsync compares against it so an older timer
    /// can't hide a newer banner.
    /// </summary>
    CancellationTokenSource? _noticeCancellation;
    bool _isCompactLayout;

    public SiteScentEditorPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        ScentProductPicker.ItemsSource = _products;
        // Index 1 is the middle of the three intensity entries; saving maps it to intensity 2.
        ScentIntensity.SelectedIndex = 1;
        WireButtonAnimations(PageContainer);
        // Runs before any data exists, so the option lists show only the empty placeholder until
        // RefreshAsync fills the taxonomy.
        ApplyAccess();
    }

    static bool CanViewSite()
    {
        // Both the access code and the stored user mode must match, so access rights alone are not
        // enough.
        return AppAccess.CanView("SI")
            && Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);
    }

    static bool CanEditSite()
    {
        return CanViewSite() && AppAccess.CanEdit("SI");
    }

    static void SetNavigationBar(Page page)
    {
        // Android shows the shell bar and WinUI hides it; other platforms keep the shell default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(page, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(page, false);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Without view rights the page still applies access, which hides the edit buttons, and
        // never loads data.
        if (!CanViewSite())
        {
            ApplyAccess();
            StatusLabel.Text = "Недостаточно прав для управления сайтом.";
            ShowNotice("Недостаточно прав для этого раздела", false);
            return;
        }

        ApplyAccess();
        // Data loads once per page instance; returning to the page later does not refetch.
        if (!_initialDataLoaded)
        {
            await RefreshAsync(showProgress: true);
        }
    }

    void ApplyAccess()
    {
        var canEdit = CanEditSite();
        SaveScentButton.IsVisible = canEdit;
        DeleteScentButton.IsVisible = canEdit;
        AddFamilyButton.IsVisible = canEdit;
        AddSceneButton.IsVisible = canEdit;
        AddMoodButton.IsVisible = canEdit;
        RenderScentOptions();
    }

    async Task RefreshAsync(bool showProgress = true)
    {
        if (_isLoading)
        {
            return;
        }

        // A progress banner is started only if none is running. When BeginOperation declines,
        // errors go through the fallback paths below.
        bool operationStarted = showProgress && !_operationBusy && BeginOperation("Обновляем раздел сайта…");

        _isLoading = true;
        try
        {
            // The three calls run one after another. Caches are cleared only after all three
            // succeed, so a failed load keeps the previous data on screen.
            var products = await _api.GetPublishedProductsAsync();
            var profiles = await _api.GetScentProfilesAsync(admin: true);
            var options = await _api.GetScentOptionsAsync();

            _products.Clear();
            foreach (var product in products)
            {
                _products.Add(product);
            }

            _profiles.Clear();
            foreach (var profile in profiles)
            {
                _profiles[profile.ProductId] = profile;
            }

            _taxonomy.Clear();
            _taxonomy.AddRange(options);

            // Re-renders the form for whatever product is selected now, against the fresh caches.
            ScentProductPicker_SelectedIndexChanged(this, EventArgs.Empty);
            StatusLabel.Text = $"Профилей: {_profiles.Count}";
            _initialDataLoaded = true;
            if (operationStarted)
            {
                FinishOperation(true, "Данные обновлены");
            }
        }
        catch (Exception error)
        {
            if (operationStarted)
            {
                FinishOperation(false, error.Message);
            }
            else
            {
                // With showProgress false the caller owns error handling, so the exception is
                // rethrown.
                if (!showProgress)
                {
                    throw;
                }

                ShowNotice("Ошибка загрузки: " + error.Message, false);
            }
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0)
        {
            return;
        }

        // Below 840 units the layout is compact. Example: a width change from 900 to 800 flips the
        // mode and rebuilds; 800 to 700 returns early.
        bool compact = Width < 840;
        if (compact == _isCompactLayout)
        {
            return;
        }

        _isCompactLayout = compact;
        ScentActionsGrid.ColumnDefinitions = compact
            ? new ColumnDefinitionCollection { new() { Width = GridLength.Star } }
            : new ColumnDefinitionCollection { new() { Width = GridLength.Auto }, new() { Width = GridLength.Auto } };
        ScentActionsGrid.RowDefinitions = compact
            ? new RowDefinitionCollection { new() { Height = GridLength.Auto }, new() { Height = GridLength.Auto } }
            : new RowDefinitionCollection { new() { Height = GridLength.Auto } };
        Grid.SetColumn(SaveScentButton, 0);
        Grid.SetColumn(DeleteScentButton, compact ? 0 : 1);
        Grid.SetRow(SaveScentButton, 0);
        Grid.SetRow(DeleteScentButton, compact ? 1 : 0);
        SaveScentButton.HorizontalOptions = compact ? LayoutOptions.Fill : LayoutOptions.Start;
        DeleteScentButton.HorizontalOptions = compact ? LayoutOptions.Fill : LayoutOptions.Start;

        // Checks are read before the rebuild because FillChoices replaces every row, switching
        // between stack and grid rows, and would otherwise drop unsaved selections.
        var families = CheckedCodes(ScentFamiliesOptions);
        var scenes = CheckedCodes(ScentScenesOptions);
        var moods = CheckedCodes(ScentMoodsOptions);
        FillChoices(ScentFamiliesOptions, "family", families);
        FillChoices(ScentScenesOptions, "scene", scenes);
        FillChoices(ScentMoodsOptions, "mood", moods);
    }

    void WireButtonAnimations(IView? view)
    {
        if (view is null)
        {
            return;
        }

        if (view is Button button)
        {
            // Add returns false for a button already registered, which keeps handlers from being
            // attached twice.
            if (!_animatedButtons.Add(button))
            {
                return;
            }

            // A button created mid-operation is disabled at once. Its prior state is recorded so
            // FinishOperation re-enables it along with the rest.
            if (_operationBusy)
            {
                _disabledButtonStates[button] = button.IsEnabled;
                button.IsEnabled = false;
            }

            button.Pressed += (_, _) =>
            {
                if (!button.IsEnabled)
                {
                    return;
                }

                // The shrink runs only for enabled buttons, while Released always scales back to
                // 1, so a press can't leave a button shrunk.
                button.ScaleTo(0.965, 85, Easing.CubicOut);
            };
            button.Released += (_, _) => button.ScaleTo(1, 115, Easing.CubicOut);
            return;
        }

        // Walks single-content containers and layouts recursively. Views of other types are not
        // searched.
        if (view is Border border)
        {
            WireButtonAnimations(border.Content);
        }
        else if (view is ScrollView scrollView)
        {
            WireButtonAnimations(scrollView.Content);
        }
        else if (view is ContentView contentView)
        {
            WireButtonAnimations(contentView.Content);
        }
        else if (view is Layout layout)
        {
            foreach (var child in layout.Children)
            {
                WireButtonAnimations(child);
            }
        }
    }

    /// <summary>
    /// Mirrors WireButtonAnimations for rows about to be discarded. Removing them from the state
    /// map keeps FinishOperation from touching buttons no longer on screen.
    /// </summary>
    void UnregisterAnimatedButtons(IView? view)
    {
        if (view is null)
        {
            return;
        }

        if (view is Button button)
        {
            _animatedButtons.Remove(button);
            _disabledButtonStates.Remove(button);
        }
        else if (view is Border border)
        {
            UnregisterAnimatedButtons(border.Content);
        }
        else if (view is ScrollView scrollView)
        {
            UnregisterAnimatedButtons(scrollView.Content);
        }
        else if (view is ContentView contentView)
        {
            UnregisterAnimatedButtons(contentView.Content);
        }
        else if (view is Layout layout)
        {
            foreach (var child in layout.Children)
            {
                UnregisterAnimatedButtons(child);
            }
        }
    }

    bool BeginOperation(string message)
    {
        // Returns false without side effects while busy; callers use this to skip their work.
        if (_operationBusy)
        {
            return false;
        }

        _operationBusy = true;
        PageContainer.InputTransparent = true;
        // Cancels the pending hide of an earlier notice so the progress banner stays visible;
        // ShowNotice later disposes that source.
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
            // Resets the scale in case a press animation was mid-way when the button was disabled.
            button.Scale = 1;
        }

        return true;
    }

    void FinishOperation(bool success, string message)
    {
        _operationBusy = false;
        PageContainer.InputTransparent = false;
        // Restores the recorded states rather than enabling everything, so buttons disabled before
        // the operation stay disabled.
        foreach (var state in _disabledButtonStates)
        {
            state.Key.IsEnabled = state.Value;
        }

        _disabledButtonStates.Clear();
        ShowNotice(message, success);
    }

    void ShowNotice(string message, bool success = true)
    {
        // Replaces the previous notice's source so only the newest notice's timer can hide the
        // banner.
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
        // Fire-and-forget: the banner hides after the delay without the caller waiting.
        _ = HideNoticeAsync(cancellation);
    }

    async Task HideNoticeAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(4200, cancellation.Token);
            // Hides only if no newer notice replaced this one and no operation has started
            // meanwhile; cancellation is swallowed below.
            if (ReferenceEquals(_noticeCancellation, cancellation) && !_operationBusy)
            {
                OperationBanner.IsVisible = false;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    async Task ExecuteOperationAsync(string progress, Func<Task<string>> action,
        string failureTitle)
    {
        // When another operation is running the action never runs and nothing is shown.
        if (!BeginOperation(progress))
        {
            return;
        }

        try
        {
            // The action's returned text becomes the success notice. On failure the message
            // appears both in the banner, with the title as prefix, and in an alert.
            FinishOperation(true, await action());
        }
        catch (Exception error)
        {
            FinishOperation(false, failureTitle + ": " + error.Message);
            await DisplayAlert(failureTitle, error.Message, "ОК");
        }
    }

    private void ScentProductPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (ScentProductPicker.SelectedItem is not SiteProductOption product)
        {
            return;
        }

        // A product without a cached profile gets a fresh model, so the form shows no checks for
        // it.
        if (!_profiles.TryGetValue(product.Id, out var profile))
        {
            profile = new SiteScentProfileEditorModel();
        }

        RenderScentOptions(profile);
        // Stored intensity 1–3 maps to picker index 0–2, with out-of-range values clamped.
        // Example: intensity 3 gives index 2, and 5 also gives 2.
        ScentIntensity.SelectedIndex = Math.Clamp(profile.Intensity - 1, 0, 2);
        ScentIsActive.IsToggled = profile.IsActive;
    }

    void RenderScentOptions(SiteScentProfileEditorModel? profile = null)
    {
        // Returns without effect while any of the three containers is null.
        if (ScentFamiliesOptions is null || ScentScenesOptions is null || ScentMoodsOptions is null)
        {
            return;
        }

        // Without an explicit profile the selected product's cached one is used. If there is none,
        // profile stays null and all lists render unchecked.
        if (profile is null && ScentProductPicker?.SelectedItem is SiteProductOption product)
        {
            _profiles.TryGetValue(product.Id, out profile);
        }

        FillChoices(ScentFamiliesOptions, "family", profile?.Families ?? []);
        FillChoices(ScentScenesOptions, "scene", profile?.Scenes ?? []);
        FillChoices(ScentMoodsOptions, "mood", profile?.Moods ?? []);
    }

    void FillChoices(VerticalStackLayout target, string kind, string[] checkedKeys)
    {
        foreach (var child in target.Children)
        {
            // Old rows are unregistered before removal so the button set and state map hold only
            // live buttons.
            UnregisterAnimatedButtons(child);
        }

        target.Children.Clear();
        var selected = checkedKeys.ToHashSet(StringComparer.Ordinal);
        // This check compares the mode case-insensitively, like CanViewSite.
        bool canEdit = CanEditSite();
        // Hidden options still appear when the current profile uses them, so existing links stay
        // visible. Sorting is by SortOrder, then Title.
        foreach (var option in _taxonomy.Where(x => x.Kind == kind && (x.IsActive || selected.Contains(x.Code)))
                     .OrderBy(x => x.SortOrder).ThenBy(x => x.Title))
        {
            // BindingContext carries the option code, which CheckedCodes reads back. Hidden
            // options are disabled, so their check can't be changed here but is kept on save.
            var check = new CheckBox
            {
                BindingContext = option.Code,
                IsChecked = selected.Contains(option.Code),
                IsEnabled = canEdit && option.IsActive,
                Color = Color.FromArgb("#8D745C"),
            };
            var label = new Label
            {
                Text = option.Title + (option.IsActive ? "" : " (скрыто)"),
                FontSize = 13,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromArgb("#3D302B"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            Button? editButton = null;
            if (canEdit)
            {
                editButton = new Button
                {
                    Text = "Изм.", FontSize = 12, HeightRequest = 34,
                    BackgroundColor = Color.FromArgb("#E6F3F5"),
                    TextColor = Color.FromArgb("#3D302B"),
                };
                // The handler captures this option instance, which EditScentOptionAsync later
                // removes from the taxonomy by reference.
                editButton.Clicked += async (_, _) => await EditScentOptionAsync(option);
            }
            // Compact rows use a grid so long titles wrap inside the star column, leaving the edit
            // button a fixed column.
            if (_isCompactLayout)
            {
                var compactRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new() { Width = GridLength.Auto },
                        new() { Width = GridLength.Star },
                        new() { Width = GridLength.Auto },
                    },
                    ColumnSpacing = 5,
                    RowSpacing = 0,
                };
                label.LineBreakMode = LineBreakMode.WordWrap;
                label.HorizontalOptions = LayoutOptions.Fill;
                Grid.SetColumn(check, 0);
                Grid.SetColumn(label, 1);
                compactRow.Children.Add(check);
                compactRow.Children.Add(label);
                if (editButton is not null)
                {
                    editButton.Padding = new Thickness(7, 0);
                    Grid.SetColumn(editButton, 2);
                    compactRow.Children.Add(editButton);
                }
                target.Children.Add(compactRow);
                WireButtonAnimations(compactRow);
            }
            else
            {
                var row = new HorizontalStackLayout { Spacing = 8 };
                row.Children.Add(check);
                row.Children.Add(label);
                if (editButton is not null) row.Children.Add(editButton);
                target.Children.Add(row);
                WireButtonAnimations(row);
            }
        }

        // The placeholder is a plain label, so CheckedCodes skips it.
        if (target.Children.Count == 0)
        {
            target.Children.Add(new Label { Text = "Нет вариантов. Добавьте первый.", FontSize = 12 });
        }
    }

    static string[] CheckedCodes(VerticalStackLayout target)
    {
        // Collects checked boxes from both row shapes FillChoices builds. Any other child yields
        // nothing, and duplicate codes are collapsed.
        return target.Children
            .SelectMany<IView, CheckBox>(child => child is HorizontalStackLayout row
                ? row.Children.OfType<CheckBox>()
                : child is Grid row2 ? row2.Children.OfType<CheckBox>() : Enumerable.Empty<CheckBox>())
            .Where(x => x.IsChecked)
            .Select(x => (string)x.BindingContext!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    async void SaveScent_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI"))
        {
            return;
        }

        if (ScentProductPicker.SelectedItem is not SiteProductOption product)
        {
            await DisplayAlert("Выберите товар", "Выберите опубликованный товар.", "ОК");
            return;
        }

        // Built entirely from the current UI state, not from the cached profile. Intensity is
        // index plus 1.
        var profile = new SiteScentProfileEditorModel
        {
            ProductId = product.Id,
            Families = CheckedCodes(ScentFamiliesOptions),
            Scenes = CheckedCodes(ScentScenesOptions),
            Moods = CheckedCodes(ScentMoodsOptions),
            Intensity = ScentIntensity.SelectedIndex + 1,
            IsActive = ScentIsActive.IsToggled,
        };
        // Only an active profile needs a family; an inactive one may be saved with no families.
        if (profile.Families.Length == 0 && profile.IsActive)
        {
            await DisplayAlert("Проверка", "Для активного профиля выберите хотя бы одно семейство.", "ОК");
            return;
        }

        await ExecuteOperationAsync("Сохраняем профиль аромата…", async () =>
        {
            await _api.SaveScentProfileAsync(profile);
            // On success the cache takes the model that was sent, without refetching from the
            // server.
            _profiles[product.Id] = profile;
            return "Профиль «" + product.Name + "» сохранён";
        }, "Профиль не сохранён");
    }

    async void AddFamily_Clicked(object? sender, EventArgs e)
    {
        await AddScentOptionAsync("family");
    }

    async void AddScene_Clicked(object? sender, EventArgs e)
    {
        await AddScentOptionAsync("scene");
    }

    async void AddMood_Clicked(object? sender, EventArgs e)
    {
        await AddScentOptionAsync("mood");
    }

    /// <summary>
    /// Shared by the three add handlers; kind selects which list the new option joins.
    /// </summary>
    async Task AddScentOptionAsync(string kind)
    {
        if (!AppAccess.CanEdit("SI"))
        {
            return;
        }

        var title = await DisplayPromptAsync("Новый вариант", "Название для покупателя", "Далее", "Отмена",
            maxLength: 120, initialValue: "");
        // Cancelling or an all-blank title aborts. For the description only cancel (null) aborts,
        // so an empty description is accepted.
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }
        var description = await DisplayPromptAsync("Описание", "Короткое пояснение варианта", "Сохранить", "Отмена",
            maxLength: 300, initialValue: "");
        if (description is null)
        {
            return;
        }
        // The code comes from the title, so two titles that reduce to the same slug collide.
        var code = ToStableSlug(title);
        if (code.Length == 0)
        {
            await DisplayAlert("Название", "Не удалось создать код. Используйте русские или латинские буквы.", "ОК");
            return;
        }
        // Duplicates are checked only within the same kind and only against the local cache; the
        // same code may exist under another kind.
        if (_taxonomy.Any(x => x.Kind == kind && x.Code == code))
        {
            await DisplayAlert("Уже существует", "Такой вариант уже есть. Измените его через кнопку «Изм.». ", "ОК");
            return;
        }
        await ExecuteOperationAsync("Добавляем вариант подбора…", async () =>
        {
            var option = await _api.SaveScentOptionAsync(new SiteScentOptionEditorModel
            {
                Kind = kind,
                Code = code,
                Title = title.Trim(),
                Description = description.Trim(),
                SortOrder = _taxonomy.Where(x => x.Kind == kind).Select(x => x.SortOrder).DefaultIfEmpty(0).Max() + 10,
            });
            // The server-returned option is cached, so it carries whatever fields the server set.
            _taxonomy.Add(option);
            var family = CheckedCodes(ScentFamiliesOptions);
            var scene = CheckedCodes(ScentScenesOptions);
            var mood = CheckedCodes(ScentMoodsOptions);
            // Current checks are kept and the new code is checked in its own list, which also
            // keeps it visible even if it comes back hidden.
            FillChoices(ScentFamiliesOptions, "family", kind == "family" ? family.Append(code).ToArray() : family);
            FillChoices(ScentScenesOptions, "scene", kind == "scene" ? scene.Append(code).ToArray() : scene);
            FillChoices(ScentMoodsOptions, "mood", kind == "mood" ? mood.Append(code).ToArray() : mood);
            return "Вариант создан. Сохраните профиль для привязки.";
        }, "Не удалось добавить");
    }

    async Task EditScentOptionAsync(SiteScentOptionEditorModel option)
    {
        if (!AppAccess.CanEdit("SI"))
        {
            return;
        }

        var title = await DisplayPromptAsync("Название варианта", "Название", "Далее", "Отмена",
            maxLength: 120, initialValue: option.Title);
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }
        var description = await DisplayPromptAsync("Описание варианта", "Подсказка на сайте", "Далее", "Отмена",
            maxLength: 300, initialValue: option.Description);
        if (description is null)
        {
            return;
        }
        var visible = await DisplayAlert("Показывать в подборе?",
            "«Да» — пункт доступен покупателям. «Нет» — скрыть, не удаляя привязки товаров.",
            "Да", "Нет");
        // Checks are captured before the save so the rebuild after it restores them.
        var families = CheckedCodes(ScentFamiliesOptions);
        var scenes = CheckedCodes(ScentScenesOptions);
        var moods = CheckedCodes(ScentMoodsOptions);
        await ExecuteOperationAsync("Изменяем вариант подбора…", async () =>
        {
            var updated = await _api.SaveScentOptionAsync(new SiteScentOptionEditorModel
            {
                Kind = option.Kind,
                Code = option.Code,
                Title = title.Trim(),
                Description = description.Trim(),
                SortOrder = option.SortOrder,
                IsActive = visible,
            });
            // Swapping by reference replaces the cached entry. A hidden option that is unchecked
            // then disappears from its list, while a checked one stays, disabled and marked.
            _taxonomy.Remove(option);
            _taxonomy.Add(updated);
            FillChoices(ScentFamiliesOptions, "family", families);
            FillChoices(ScentScenesOptions, "scene", scenes);
            FillChoices(ScentMoodsOptions, "mood", moods);
            return "Вариант подбора обновлён";
        }, "Не удалось изменить");
    }

    /// <summary>
    /// Lowercases the text and looks each character up in ru. A hit appends the entry at the same
    /// index of translit; letters whose entry is empty add nothing. Latin letters and digits are
    /// copied, and each run of other characters becomes one '-', never at the start. Example: "Sea
    /// Breeze!" becomes "sea-breeze-", then trimmed to "sea-breeze".
    /// </summary>
    static string ToStableSlug(string value)
    {
        var translit = new[] { "a","b","v","g","d","e","yo","zh","z","i","y","k","l","m","n","o",
            "p","r","s","t","u","f","h","ts","ch","sh","sch","","y","","e","yu","ya" };
        var ru = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
        var builder = new System.Text.StringBuilder();
        foreach (var ch in value.ToLowerInvariant())
        {
            var i = ru.IndexOf(ch);
            if (i >= 0) builder.Append(translit[i]);
            else if (ch is >= 'a' and <= 'z' or >= '0' and <= '9') builder.Append(ch);
            else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
        }
        // The trimmed slug is cut to at most 48 characters; input with no usable characters yields
        // an empty string.
        return builder.ToString().Trim('-')[..Math.Min(builder.ToString().Trim('-').Length, 48)];
    }

    async void DeleteScent_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI"))
        {
            return;
        }

        if (ScentProductPicker.SelectedItem is not SiteProductOption product)
        {
            return;
        }

        // Deletion needs explicit confirmation; dismissing the dialog aborts.
        var confirm = await DisplayAlert("Удалить профиль?",
            "Подбор будет использовать предварительное распознавание текста аромата.",
            "Удалить", "Отмена");
        if (!confirm)
        {
            return;
        }

        await ExecuteOperationAsync("Удаляем профиль аромата…", async () =>
        {
            await _api.DeleteScentProfileAsync(product.Id);
            _profiles.Remove(product.Id);
            // Re-running the picker handler after the cache removal redraws the form as an empty
            // default profile.
            ScentProductPicker_SelectedIndexChanged(sender, e);
            return "Профиль «" + product.Name + "» удалён";
        }, "Ошибка удаления");
    }
}
