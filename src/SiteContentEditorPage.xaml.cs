/*
 * Lets a user with site rights view and edit the website's editorial blocks (home page sections
 * and "world" sections), pick up to four featured products, upload an image, and add or delete
 * custom worlds. On first appearance RefreshAsync loads published products and saved sections from
 * ApiServices into _products and _content. The section picker then drives ShowSelectedContent,
 * which fills the form from the saved section or, when none exists, from DefaultContent. Save,
 * restore, upload and delete run through ExecuteOperationAsync, which pairs BeginOperation and
 * FinishOperation to block input, disable every registered button and later restore each button's
 * earlier state. ShowNotice shows a colored banner that hides itself after a delay unless a newer
 * notice or an operation has taken it over.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrireLor;

public partial class SiteContentEditorPage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// Buttons registered by WireButtonAnimations; BeginOperation disables each of these while an
    /// operation runs.
    /// </summary>
    private readonly HashSet<Button> _animatedButtons = [];
    /// <summary>
    /// Enabled state each button had before an operation disabled it, so FinishOperation restores
    /// exactly that state instead of enabling everything.
    /// </summary>
    private readonly Dictionary<Button, bool> _disabledButtonStates = [];
    private readonly ObservableCollection<SiteProductOption> _products = [];
    /// <summary>
    /// Saved sections keyed by section key, compared ordinally; a key missing here means the form
    /// shows DefaultContent values for it.
    /// </summary>
    private readonly Dictionary<string, SiteEditorialSectionEditorModel> _content = new(StringComparer.Ordinal);
    /// <summary>
    /// Product IDs chosen for the home-featured block, in display order; ShowSelectedContent
    /// reloads this list from the section on each selection.
    /// </summary>
    private readonly List<long> _selectedFeaturedIds = [];
    /// <summary>
    /// Picker entries: the ten built-in keys come first, and RebuildContentOptions or
    /// NewWorld_Clicked append custom "world-" keys after them.
    /// </summary>
    private readonly ObservableCollection<SiteEditorialSectionOption> _contentOptions =
    [
        new("home-hero", "Главная · Первый экран"),
        new("home-intro", "Главная · Философия"),
        new("home-featured", "Главная · Подборка товаров"),
        new("home-atmosphere", "Главная · Атмосферный блок"),
        new("home-quiz", "Главная · Подбор аромата"),
        new("home-ending", "Главная · Заключение"),
        new("world-forest", "Мир · Лес после дождя"),
        new("world-garden", "Мир · Солнечный сад"),
        new("world-home", "Мир · Тёплый дом"),
        new("world-fireside", "Мир · Вечер у огня"),
    ];
    /// <summary>
    /// Guards RefreshAsync against re-entry while a load is in flight.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set after the first successful load so OnAppearing does not reload on later appearances.
    /// </summary>
    private bool _initialDataLoaded;
    private bool _operationBusy;
    /// <summary>
    /// Source for the current notice's hide timer; it is replaced on each ShowNotice so an older
    /// timer can tell that it is stale.
    /// </summary>
    private CancellationTokenSource? _noticeCancellation;
    /// <summary>
    /// Last layout mode applied by Page_SizeChanged, so the grid is rebuilt only when the width
    /// crosses the threshold.
    /// </summary>
    private bool _isCompactLayout;
    public SiteContentEditorPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        ContentSectionPicker.ItemsSource = _contentOptions;
        ContentProductPicker.ItemsSource = _products;
        // Runs after InitializeComponent so the button tree exists; only buttons present inside
        // PageContainer at this point get registered.
        WireButtonAnimations(PageContainer);
        // Applies rights before the first appearance, so editing controls are already hidden for a
        // read-only user.
        ApplyAccess();
    }

    /// <summary>
    /// Viewing needs the "SI" view right and the stored "UserMode" preference equal to "work",
    /// ignoring case; a missing preference reads as empty and fails the check.
    /// </summary>
    private static bool CanViewSite()
            => AppAccess.CanView("SI")
               && Preferences.Default.Get("UserMode", string.Empty)
                   .Equals("work", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Editing needs the "SI" edit right in addition to every condition CanViewSite checks.
    /// </summary>
    private static bool CanEditSite() => CanViewSite() && AppAccess.CanEdit("SI");

    /// <summary>
    /// Shows the Shell navigation bar on Android and hides it on Windows; other platforms keep the
    /// Shell default.
    /// </summary>
    private static void SetNavigationBar(Page page)
    {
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

        // Without view rights the page still applies access, so edit controls are hidden, and it
        // never loads data.
        if (!CanViewSite())
        {
            ApplyAccess();
            StatusLabel.Text = "Недостаточно прав для управления сайтом.";
            ShowNotice("Недостаточно прав для этого раздела", false);
            return;
        }

        ApplyAccess();
        // Loads only once per page instance, so later appearances keep in-memory edits and the
        // current selection.
        if (!_initialDataLoaded) await RefreshAsync(true);
    }

    /// <summary>
    /// Computes CanEditSite once, then uses it to show or hide the action buttons and to make each
    /// text field read-only; the publish switch is disabled instead.
    /// </summary>
    private void ApplyAccess()
    {
        bool canEdit = CanEditSite();
        ContentSaveButton.IsVisible = canEdit;
        ContentRestoreButton.IsVisible = canEdit;
        ContentUploadImageButton.IsVisible = canEdit;
        ContentAddProductButton.IsVisible = canEdit;
        ContentRemoveProductButton.IsVisible = canEdit;
        ContentNewWorldButton.IsVisible = canEdit;
        ContentDeleteWorldButton.IsVisible = canEdit;
        ContentEyebrow.IsReadOnly = !canEdit;
        ContentHeading.IsReadOnly = !canEdit;
        ContentAccent.IsReadOnly = !canEdit;
        ContentDescription.IsReadOnly = !canEdit;
        ContentImageUrl.IsReadOnly = !canEdit;
        ContentButtonText.IsReadOnly = !canEdit;
        ContentSeoTitle.IsReadOnly = !canEdit;
        ContentSeoDescription.IsReadOnly = !canEdit;
        ContentIsPublished.IsEnabled = canEdit;
        ContentSortOrder.IsReadOnly = !canEdit;
    }

    private async Task RefreshAsync(bool showProgress = true)
    {
        // A call made while another load is running returns immediately instead of queueing.
        if (_isLoading) return;
        // The progress banner is shown only when requested and no other operation owns it; started
        // records whether this call must close it with FinishOperation.
        bool started = showProgress && !_operationBusy && BeginOperation("Обновляем раздел сайта…");
        _isLoading = true;
        try
        {
            // Both fetches finish before any collection is touched, so a failure in either leaves
            // the previously loaded data on screen.
            var products = await _api.GetPublishedProductsAsync();
            var sections = await _api.GetSiteEditorialSectionsAsync();
            _products.Clear();
            foreach (var item in products) _products.Add(item);
            _content.Clear();
            // If the server returns duplicate keys, the last section with that key wins.
            foreach (var section in sections) _content[section.Key] = section;
            RebuildContentOptions();
            // Falls back to the first option when nothing is selected, as on the first load.
            if (ContentSectionPicker.SelectedItem is not SiteEditorialSectionOption) ContentSectionPicker.SelectedIndex = 0;
            ShowSelectedContent();
            StatusLabel.Text = $"Редакционных блоков: {_content.Count}";
            _initialDataLoaded = true;
            if (started) FinishOperation(true, "Данные обновлены");
        }
        catch (Exception ex)
        {
            // Only the call that opened the banner closes it, and it reports the error as a
            // failure notice.
            if (started) FinishOperation(false, ex.Message);
            else
            {
                // With showProgress false the error is rethrown to the caller; with showProgress
                // true while another operation was busy, it is reported as a notice.
                if (!showProgress) throw;
                ShowNotice("Ошибка загрузки: " + ex.Message, false);
            }
        }
        finally { _isLoading = false; }
    }

    /// <summary>
    /// Switches at 840 units: narrower widths stack the heading and accent fields in one column
    /// over two rows, and wider ones place them side by side in one row. A width of zero or less,
    /// seen before layout, is ignored.
    /// </summary>
    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0) return;
        bool compact = Width < 840;
        if (compact == _isCompactLayout) return;

        _isCompactLayout = compact;

        ContentHeadlineGrid.ColumnDefinitions = !compact
            ? new ColumnDefinitionCollection(new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Star })
            : new ColumnDefinitionCollection(new ColumnDefinition { Width = GridLength.Star });
        ContentHeadlineGrid.RowDefinitions = compact
            ? new RowDefinitionCollection(new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto })
            : new RowDefinitionCollection(new RowDefinition { Height = GridLength.Auto });

        Grid.SetColumn(ContentHeadingField, 0);
        Grid.SetRow(ContentHeadingField, 0);
        Grid.SetColumn(ContentAccentField, compact ? 0 : 1);
        Grid.SetRow(ContentAccentField, compact ? 1 : 0);
    }

    private void SeoField_TextChanged(object? sender, TextChangedEventArgs? e) => UpdateSeoCounters();

    /// <summary>
    /// Counts raw untrimmed characters, spaces included; the 60 and 120–160 targets are display
    /// hints only, and saving does not check them.
    /// </summary>
    private void UpdateSeoCounters()
    {
        ContentSeoTitleCount.Text = $"{ContentSeoTitle.Text?.Length ?? 0} символов · ориентир до 60";
        ContentSeoDescriptionCount.Text = $"{ContentSeoDescription.Text?.Length ?? 0} символов · ориентир 120–160";
    }

    /// <summary>
    /// Walks the tree recursively through Border, ScrollView and ContentView content and Layout
    /// children; other containers are not descended into. The HashSet Add check keeps a button from
    /// getting its handlers twice. A button found while an operation runs is disabled at once and
    /// its state recorded, so FinishOperation restores it along with the rest.
    /// </summary>
    private void WireButtonAnimations(IView? view)
    {
        if (view is null) return;
        if (view is Button button)
        {
            if (!_animatedButtons.Add(button)) return;
            if (_operationBusy)
            {
                _disabledButtonStates[button] = button.IsEnabled;
                button.IsEnabled = false;
            }
            button.Pressed += (_, _) =>
            {
                // A disabled button does not shrink on press; the release handler always scales
                // back to 1, which has no effect when the scale is already 1.
                if (!button.IsEnabled) return;
                button.ScaleTo(0.965, 85, Easing.CubicOut);
            };
            button.Released += (_, _) => button.ScaleTo(1, 115, Easing.CubicOut);
            return;
        }
        if (view is Border border) { WireButtonAnimations(border.Content); return; }
        if (view is ScrollView scrollView) { WireButtonAnimations(scrollView.Content); return; }
        if (view is ContentView contentView) { WireButtonAnimations(contentView.Content); return; }
        if (view is Layout layout) foreach (var child in layout.Children) WireButtonAnimations(child);
    }

    /// <summary>
    /// Follows the same tree walk as WireButtonAnimations but only forgets the buttons; handlers
    /// attached earlier remain attached.
    /// </summary>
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
        if (view is ScrollView scrollView) { UnregisterAnimatedButtons(scrollView.Content); return; }
        if (view is ContentView contentView) { UnregisterAnimatedButtons(contentView.Content); return; }
        if (view is Layout layout) foreach (var child in layout.Children) UnregisterAnimatedButtons(child);
    }

    /// <summary>
    /// Returns false and changes nothing when an operation is already running, so a caller must
    /// call FinishOperation only after a true result.
    /// </summary>
    private bool BeginOperation(string message)
    {
        if (_operationBusy) return false;
        _operationBusy = true;
        PageContainer.InputTransparent = true;
        // Stops a pending hide timer so it cannot hide the progress banner halfway through the
        // operation.
        _noticeCancellation?.Cancel();
        OperationBanner.IsVisible = true;
        OperationBanner.BackgroundColor = Color.FromArgb("#E6F3F5");
        OperationBanner.Stroke = new SolidColorBrush(Color.FromArgb("#B9D8DE"));
        OperationMessage.Text = message;
        OperationMessage.TextColor = Color.FromArgb("#345A66");
        OperationSpinner.IsVisible = true;
        OperationSpinner.IsRunning = true;

        // Records each button's current state, then disables it; resetting Scale undoes any press
        // shrink, since a disabled button may never receive its release.
        _disabledButtonStates.Clear();
        foreach (var button in _animatedButtons)
        {
            _disabledButtonStates[button] = button.IsEnabled;
            button.IsEnabled = false;
            button.Scale = 1;
        }
        return true;
    }

    /// <summary>
    /// Clears the busy flag before ShowNotice, because HideNoticeAsync leaves the banner visible
    /// while an operation is running. Buttons that were disabled before the operation stay
    /// disabled.
    /// </summary>
    private void FinishOperation(bool success, string message)
    {
        _operationBusy = false;
        PageContainer.InputTransparent = false;
        foreach (var state in _disabledButtonStates) state.Key.IsEnabled = state.Value;
        _disabledButtonStates.Clear();
        ShowNotice(message, success);
    }

    /// <summary>
    /// Each call cancels and disposes the previous timer's source and starts a new 4.2-second
    /// timer; the status label repeats the message without its prefix.
    /// </summary>
    private void ShowNotice(string message, bool success = true)
    {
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
    /// Hides the banner only if this source is still the current one and no operation is running; a
    /// newer ShowNotice or a BeginOperation cancels the delay, which ends in the caught
    /// OperationCanceledException.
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
    /// Runs the action between BeginOperation and FinishOperation, and the action's returned string
    /// becomes the success notice. If an operation is already running, the action is never called.
    /// On failure the banner shows the title and message, and an alert repeats them after input is
    /// unblocked.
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

    private void ContentSectionPicker_SelectedIndexChanged(object? sender, EventArgs e) => ShowSelectedContent();

    /// <summary>
    /// Fills every field from the saved section for the selected key, or from DefaultContent when
    /// there is none. Restore is enabled for home sections and the four built-in worlds, and delete
    /// only for custom worlds. For example, "world-forest" gets restore on and delete off,
    /// "world-les-2" gets restore off and delete on, and "home-quiz" gets restore on and delete
    /// off.
    /// </summary>
    private void ShowSelectedContent()
    {
        if (ContentSectionPicker.SelectedItem is not SiteEditorialSectionOption option) return;
        if (!_content.TryGetValue(option.Key, out var section))
        {
            section = DefaultContent(option.Key);
            ContentCurrentState.Text = "Показаны исходные настройки. Измените поля и сохраните, чтобы опубликовать свою версию.";
        }
        else ContentCurrentState.Text = section.IsPublished ? "Настроенный блок опубликован на сайте." : "Блок скрыт на сайте.";
        ContentEyebrow.Text = section.Eyebrow;
        ContentHeading.Text = section.Heading;
        ContentAccent.Text = section.Accent;
        ContentDescription.Text = section.Description;
        ContentImageUrl.Text = section.ImageUrl;
        ContentButtonText.Text = section.ButtonText;
        ContentSeoTitle.Text = section.SeoTitle;
        ContentSeoDescription.Text = section.SeoDescription;
        ContentSortOrder.Text = section.SortOrder.ToString();
        ContentRestoreButton.IsEnabled = option.Key.StartsWith("world-", StringComparison.Ordinal)
            ? new[] { "world-forest", "world-garden", "world-home", "world-fireside" }.Contains(option.Key)
            : true;
        ContentDeleteWorldButton.IsEnabled = option.Key.StartsWith("world-", StringComparison.Ordinal)
            ? !new[] { "world-forest", "world-garden", "world-home", "world-fireside" }.Contains(option.Key)
            : false;
        // Inside an operation the buttons stay off; FinishOperation then restores these states.
        if (_operationBusy)
            foreach (var button in new[] { ContentRestoreButton, ContentDeleteWorldButton })
            {
                _disabledButtonStates[button] = button.IsEnabled;
                button.IsEnabled = false;
            }
        ContentIsPublished.IsToggled = section.IsPublished;
        // The product panel is shown only for home-featured, yet the ID list below is reloaded for
        // every section.
        ContentFeaturedProductsPanel.IsVisible = option.Key == "home-featured";
        _selectedFeaturedIds.Clear();

        // A section with null ProductIds leaves the list empty.
        _selectedFeaturedIds.AddRange(section.ProductIds ?? []);

        UpdateSelectedFeaturedText();
        UpdateContentImagePreview();
        UpdateSeoCounters();
    }

    /// <summary>
    /// Returns built-in texts for each of the ten known keys and empty strings for any other key.
    /// The sort order is 10, 20, 30 or 40 for the four built-in worlds and 100 otherwise, and the
    /// result is always marked published.
    /// </summary>
    private static SiteEditorialSectionEditorModel DefaultContent(string key)
    {
        var (eyebrow, heading, accent, description, image, button) = key switch
        {
            "home-hero" => ("NorlaRel · искусство атмосферы", "Аромат", "имеет свой мир.", "Не просто свечи. Особенные моменты, в которых пространство становится вашим.", "/images/greatimage.jfif", "Исследовать ароматы"),
            "home-intro" => ("Философия NorlaRel", "Дом — это не стены.", "Это то, что вы чувствуете.", "Мы создаём ароматы, которые остаются в памяти. Спокойные утренние ритуалы, долгие разговоры, минуты наедине с собой — у каждого момента есть собственное настроение.", "", "Узнать нашу историю"),
            "home-featured" => ("Выбор для вашего пространства", "Найдите свой", "аромат", "Подборка для вашего дома — из коллекции в наличии.", "", "Весь каталог"),
            "home-atmosphere" => ("Маленькие ритуалы", "Зажечь свечу.", "Замедлить время.", "В атмосфере важна не громкость, а детали. Свет. Тишина. И аромат, который становится частью вашей истории.", "/images/greatimage.jfif", "Выбрать настроение"),
            "home-quiz" => ("Ваша история начинается с ощущений", "А если ваш аромат", "уже ждёт вас?", "Ответьте на пять коротких вопросов — и мы соберём личную подборку по вашим предпочтениям.", "", "Найти свой аромат"),
            "home-ending" => ("Бренд с характером", "Не для идеальной жизни.", "Для вашей настоящей.", "Красота начинается там, где вам хорошо.", "", ""),
            "world-forest" => ("Мир первый · дышать глубже", "Лес", "после дождя", "Прохладный воздух, влажная хвоя и мягкая тишина. Мир, в котором хочется остановиться и слушать лес.", "/images/atmosphere/forest.jpg", "Найти ароматы леса"),
            "world-garden" => ("Мир второй · свет и свежесть", "Солнечный", "сад", "Травы, цветы и лёгкий ветер — пространство для свежих мыслей и неспешного утра.", "/images/atmosphere/garden.jpg", "Найти ароматы сада"),
            "world-home" => ("Мир третий · близость", "Дом,", "где вас ждут", "Плед, мягкий свет, тёплая чашка в руках. Уют, который не требует повода.", "/images/atmosphere/home.jpg", "Найти домашний аромат"),
            "world-fireside" => ("Мир четвёртый · глубина", "Вечер", "у огня", "Дерево, полумрак и тёплые угли. Атмосфера спокойной силы и историй, которые рассказывают вполголоса.", "/images/atmosphere/fireside.jpg", "Найти аромат вечера"),
            _ => ("", "", "", "", "", ""),
        };
        return new SiteEditorialSectionEditorModel { Key = key, Eyebrow = eyebrow, Heading = heading, Accent = accent, Description = description, ImageUrl = image, ButtonText = button, SortOrder = key switch { "world-forest" => 10, "world-garden" => 20, "world-home" => 30, "world-fireside" => 40, _ => 100 }, IsPublished = true };
    }

    /// <summary>
    /// Builds a model from the form with trimmed text. Null eyebrow, heading, accent or description
    /// becomes "", while image, button and SEO fields may stay null. Product IDs are copied only
    /// for home-featured. A sort order that does not parse as an int, such as "abc" or an empty
    /// field, becomes 100.
    /// </summary>
    private SiteEditorialSectionEditorModel ReadSelectedContent(string key) => new()
    {
        Key = key,
        Eyebrow = ContentEyebrow.Text?.Trim() ?? "",
        Heading = ContentHeading.Text?.Trim() ?? "",
        Accent = ContentAccent.Text?.Trim() ?? "",
        Description = ContentDescription.Text?.Trim() ?? "",
        ImageUrl = ContentImageUrl.Text?.Trim(),
        ButtonText = ContentButtonText.Text?.Trim(),
        ProductIds = key == "home-featured" ? [.. _selectedFeaturedIds] : Array.Empty<long>(),
        SeoTitle = ContentSeoTitle.Text?.Trim(),
        SeoDescription = ContentSeoDescription.Text?.Trim(),
        IsPublished = ContentIsPublished.IsToggled,
        SortOrder = int.TryParse(ContentSortOrder.Text, out var order) ? order : 100,
    };

    /// <summary>
    /// Validates before any operation starts: a published block needs a non-empty trimmed heading
    /// and accent, while a hidden block can be saved with them empty.
    /// </summary>
    private async void SaveContent_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI") || ContentSectionPicker.SelectedItem is not SiteEditorialSectionOption option) return;
        var section = ReadSelectedContent(option.Key);
        if (section.IsPublished && (section.Heading.Length == 0 || section.Accent.Length == 0))
        {
            await DisplayAlert("Проверка", "Для опубликованного блока необходим заголовок и выделенная часть.", "ОК");
            return;
        }
        await ExecuteOperationAsync("Сохраняем блок сайта…", async () =>
        {
            // The server's returned copy replaces the local entry, and the form is redrawn from
            // that copy.
            var saved = await _api.SaveSiteEditorialSectionAsync(section);
            _content[option.Key] = saved;
            ShowSelectedContent();
            return "Блок «" + option.Name + "» сохранён";
        }, "Не удалось сохранить блок");
    }

    /// <summary>
    /// After confirmation, asks the server to drop this section's custom version. Removing the
    /// local entry makes ShowSelectedContent fall back to DefaultContent.
    /// </summary>
    private async void RestoreContent_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI") || ContentSectionPicker.SelectedItem is not SiteEditorialSectionOption option) return;
        if (!await DisplayAlert("Вернуть исходное оформление?", "Настроенные тексты и изображение этой секции будут удалены. Сайт вернётся к первоначальному варианту.", "Вернуть", "Отмена")) return;
        await ExecuteOperationAsync("Восстанавливаем оформление…", async () =>
        {
            await _api.RestoreDefaultSiteEditorialSectionAsync(option.Key);
            _content.Remove(option.Key);
            ShowSelectedContent();
            return "Исходное оформление восстановлено: " + option.Name;
        }, "Ошибка восстановления");
    }
    /// <summary>
    /// Lists the IDs in selection order, numbered from 1; an ID that is not among the loaded
    /// published products shows a generic label with its ID.
    /// </summary>
    private void UpdateSelectedFeaturedText()
    {
        ContentSelectedProducts.Text = _selectedFeaturedIds.Count == 0
            ? "Не выбрано — автоматическая подборка товаров в наличии."
            : string.Join("\n", _selectedFeaturedIds.Select((id, index) => $"{index + 1}. {_products.FirstOrDefault(x => x.Id == id)?.Name ?? "Товар"} (ID {id})"));
    }

    /// <summary>
    /// Adds the picked product only for home-featured, skips duplicates and ignores any pick beyond
    /// four. Changes stay local until the block is saved.
    /// </summary>
    private void AddContentProduct_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI") || ContentSectionPicker.SelectedItem is not SiteEditorialSectionOption option || option.Key != "home-featured") return;
        if (ContentProductPicker.SelectedItem is not SiteProductOption product) return;
        if (_selectedFeaturedIds.Contains(product.Id) || _selectedFeaturedIds.Count >= 4) return;
        _selectedFeaturedIds.Add(product.Id);
        UpdateSelectedFeaturedText();
    }

    /// <summary>
    /// Removes the product currently chosen in the product picker; nothing changes if that ID is
    /// not in the list.
    /// </summary>
    private void RemoveContentProduct_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI") || ContentProductPicker.SelectedItem is not SiteProductOption product) return;
        _selectedFeaturedIds.Remove(product.Id);
        UpdateSelectedFeaturedText();
    }

    private void ContentImageUrl_TextChanged(object? sender, TextChangedEventArgs? e) => UpdateContentImagePreview();

    /// <summary>
    /// Shows a preview only for absolute https URLs. Relative defaults such as "/images/..." or
    /// http links hide it and clear the source.
    /// </summary>
    private void UpdateContentImagePreview()
    {
        bool valid = Uri.TryCreate(ContentImageUrl.Text?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
        ContentImagePreview.IsVisible = valid;
        ContentImagePreview.Source = valid ? ImageSource.FromUri(uri) : null;
    }

    /// <summary>
    /// A picker error is reported directly because no operation is running yet, and a cancelled
    /// pick returns null and does nothing.
    /// </summary>
    private async void UploadContentImage_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI")) return;
        FileResult? file;
        try { file = await ChooseJournalImageAsync(); }
        catch (Exception ex) { await DisplayAlert("Ошибка выбора файла", ex.Message, "ОК"); return; }
        if (file is null) return;

        await ExecuteOperationAsync("Загружаем фотографию…", async () =>
        {
            // Only fills the URL field with the uploaded image's address; the block itself is
            // stored only when the user saves.
            ContentImageUrl.Text = await _api.UploadArticleImageAsync(file);
            return "Фотография загружена. Сохраните блок.";
        }, "Ошибка загрузки изображения");
    }

    /// <summary>
    /// Appends an option for each custom world in _content that has none yet, ordered by sort order
    /// and labeled with heading and accent. Existing options are never removed here.
    /// </summary>
    private void RebuildContentOptions()
    {
        string? currentKey = (ContentSectionPicker.SelectedItem as SiteEditorialSectionOption)?.Key;
        foreach (var world in _content.Where(x => x.Key.StartsWith("world-", StringComparison.Ordinal) && !_contentOptions.Any(y => y.Key == x.Key)).OrderBy(x => x.Value.SortOrder))
            _contentOptions.Add(new SiteEditorialSectionOption(world.Key, "Мир · " + world.Value.Heading + " " + world.Value.Accent));
        // Reselects by key because the picker's selection may shift as the collection changes; if
        // the key is gone, the selection becomes null.
        if (currentKey != null) ContentSectionPicker.SelectedItem = _contentOptions.FirstOrDefault(x => x.Key == currentKey);
    }

    /// <summary>
    /// Creates the world locally only; nothing reaches the server until the block is saved.
    /// </summary>
    private async void NewWorld_Clicked(object? sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI")) return;
        string? name = await DisplayPromptAsync("Новый мир", "Название нового мира ароматов", "Создать", "Отмена", maxLength: 100);
        if (string.IsNullOrWhiteSpace(name)) return;
        string slug = ToStableSlug(name);
        // A name that yields an empty slug, such as one made only of punctuation, is dropped
        // without a message.
        if (slug.Length is < 1 or > 48) return;
        string key = "world-" + slug;
        if (_contentOptions.Any(x => x.Key == key)) { await DisplayAlert("Этот мир уже есть", "Выберите его в списке для редактирования.", "ОК"); return; }
        // Places the new world after all others: with worlds at 10 to 40 it gets 50, and with no
        // worlds at all the default 40 also gives 50.
        _content[key] = new SiteEditorialSectionEditorModel { Key = key, Heading = name.Trim(), Accent = "атмосфера", Description = "", SortOrder = _content.Where(x => x.Key.StartsWith("world-", StringComparison.Ordinal)).Select(x => x.Value.SortOrder).DefaultIfEmpty(40).Max() + 10 };
        var option = new SiteEditorialSectionOption(key, "Мир · " + name.Trim());
        _contentOptions.Add(option);
        ContentSectionPicker.SelectedItem = option;
        ShowNotice("Мир подготовлен. Добавьте описание и фото, затем сохраните изменения.", true);
    }

    private async void DeleteWorld_Clicked(object? sender, EventArgs e)
    {
        // Rejects non-world keys and the four built-in worlds.
        if (!AppAccess.CanEdit("SI") || ContentSectionPicker.SelectedItem is not SiteEditorialSectionOption option || !option.Key.StartsWith("world-", StringComparison.Ordinal) || option.Key is "world-forest" or "world-garden" or "world-home" or "world-fireside") return;
        if (!await DisplayAlert("Удалить мир?", "Удаление возможно, только если мир не назначен товарам. Иначе сначала уберите привязки.", "Удалить", "Отмена")) return;
        await ExecuteOperationAsync("Удаляем мир ароматов…", async () =>
        {
            // Calls the server only for keys present in _content; the picker option is removed in
            // either case, and the selection returns to the first entry.
            if (_content.ContainsKey(option.Key)) await _api.RestoreDefaultSiteEditorialSectionAsync(option.Key);
            _content.Remove(option.Key);
            _contentOptions.Remove(option);
            ContentSectionPicker.SelectedIndex = 0;
            return "Мир ароматов удалён";
        }, "Мир не удалён");
    }

    /// <summary>
    /// Offers only the platform's image file types; the result is null when the user cancels.
    /// </summary>
    private async Task<FileResult?> ChooseJournalImageAsync()
        => await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Выберите изображение JPG, PNG или WEBP",
            FileTypes = FilePickerFileType.Images
        });

    /// <summary>
    /// Lowercases the text and maps each Cyrillic letter through the table at the same index. Latin
    /// a–z and 0–9 are kept, and any other character becomes a single hyphen, never at the start.
    /// For example, "Лес 2" gives "les-2" and "Тёплый дом!" gives "tyoplyy-dom".
    /// </summary>
    private static string ToStableSlug(string value)
    {
        // Entries line up with the 33-letter string used below; the hard and soft signs map to
        // nothing.
        string[] transliteration = ["a", "b", "v", "g", "d", "e", "yo", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "h", "ts", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya"];
        var slug = new System.Text.StringBuilder();
        foreach (char ch in value.ToLowerInvariant())
        {
            int russian = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя".IndexOf(ch);
            if (russian >= 0) slug.Append(transliteration[russian]);
            else if (ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9') slug.Append(ch);
            else if (slug.Length > 0 && slug[^1] != '-') slug.Append('-');
        }
        // Trims hyphens first and then cuts to 48 characters, so a cut slug can still end with a
        // hyphen.
        return slug.ToString().Trim('-')[..Math.Min(slug.ToString().Trim('-').Length, 48)];
    }
}
