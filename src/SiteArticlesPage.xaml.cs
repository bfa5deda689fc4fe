/*
 * Lists site articles from the API and drives the page that edits them, gated by the user's view
 * and edit rights. The constructor binds the list, sets schedule defaults, hooks press animations
 * on every button and applies access. OnAppearing checks view rights and loads the list once
 * through RefreshAsync. Long actions go through BeginOperation and FinishOperation, which block
 * input, disable each tracked button while saving its earlier enabled state, then restore it and
 * show a notice that hides itself. Page_SizeChanged switches between a two-column layout and a
 * compact one where the list and the editor take turns.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class SiteArticlesPage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// Buttons that already have press handlers. The set keeps handlers from being added twice and
    /// is the set that an operation disables.
    /// </summary>
    private readonly HashSet<Button> _animatedButtons = [];
    /// <summary>
    /// Each button's enabled state saved at the start of an operation, so FinishOperation can put
    /// back exactly what was there.
    /// </summary>
    private readonly Dictionary<Button, bool> _disabledButtonStates = [];
    private readonly ObservableCollection<SiteArticleEditorModel> _articles = [];
    private bool _isLoading;
    /// <summary>
    /// Set only after a successful load, so a failed first load is tried again on the next
    /// appearance.
    /// </summary>
    private bool _initialDataLoaded;
    private bool _operationBusy;
    /// <summary>
    /// Timer of the notice now on screen. Replacing it cancels the older notice's pending hide.
    /// </summary>
    private CancellationTokenSource? _noticeCancellation;
    private long _editingId;
    private bool _isCompactLayout;
    /// <summary>
    /// Remembered even in the wide layout, so going back to compact shows the pane that was last
    /// chosen.
    /// </summary>
    private bool _showingMobileArticleEditor;

    public SiteArticlesPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        ArticleList.ItemsSource = _articles;
        ArticleList.ItemTemplate = LoadDataTemplate();
        // New articles default to a publish time of tomorrow at 9:00.
        ArticlePublishDate.Date = DateTime.Today.AddDays(1);
        ArticlePublishTime.Time = new TimeSpan(9, 0, 0);
        // The layout is not compact yet at this point, so this call only records that the list
        // pane is the one chosen.
        ShowMobileArticleEditor(false);
        // Runs after InitializeComponent, because the named controls must exist before their
        // buttons can be found.
        WireButtonAnimations(PageContainer);
        ApplyAccess();
    }

    private static bool CanViewSite()
    {
        // A missing UserMode preference reads as an empty string, which fails the "work" check, so
        // viewing is refused.
        return AppAccess.CanView("SI")
            && Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);
    }

    private static bool CanEditSite() => CanViewSite() && AppAccess.CanEdit("SI");

    private static void SetNavigationBar(Page page)
    {
        // On other platforms the navigation bar keeps its default.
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
        // Without view rights nothing is loaded, and access is reapplied so editing stays off.
        if (!CanViewSite())
        {
            ApplyAccess();
            StatusLabel.Text = "Недостаточно прав для управления сайтом.";
            ShowNotice("Недостаточно прав для этого раздела", false);
            return;
        }

        ApplyAccess();
        // Later appearances keep the list already loaded instead of fetching it again.
        if (!_initialDataLoaded)
        {
            await RefreshAsync();
        }
    }

    private void ApplyAccess()
    {
        // Without edit rights the action buttons are hidden and every text field becomes
        // read-only. Because this runs on each appearance, a change in rights takes effect when
        // the page is shown again.
        var editAllowed = CanEditSite();
        NewArticleButton.IsVisible = editAllowed;
        SaveArticleButton.IsVisible = editAllowed;
        DeleteArticleButton.IsVisible = editAllowed;
        UploadArticleCoverButton.IsVisible = editAllowed;
        InsertArticleImageButton.IsVisible = editAllowed;
        ArticleSchedule.IsEnabled = editAllowed;
        ArticlePublished.IsEnabled = editAllowed;
        ArticleTitle.IsReadOnly = !editAllowed;
        ArticleSlug.IsReadOnly = !editAllowed;
        ArticleCategory.IsReadOnly = !editAllowed;
        ArticleExcerpt.IsReadOnly = !editAllowed;
        ArticleBody.IsReadOnly = !editAllowed;
        ArticleCoverUrl.IsReadOnly = !editAllowed;
        ArticleSeoTitle.IsReadOnly = !editAllowed;
        ArticleSeoDescription.IsReadOnly = !editAllowed;
    }

    private async Task RefreshAsync(bool showProgress = true)
    {
        if (_isLoading)
        {
            return;
        }

        // The condition short-circuits: BeginOperation is called only when progress is wanted and
        // no operation is running. "started" is true only when this call owns the banner and must
        // finish it.
        var started = showProgress && !_operationBusy && BeginOperation("Обновляем раздел сайта…");
        _isLoading = true;
        try
        {
            var articles = await _api.GetArticlesAsync(admin: true);
            // The bound collection is cleared and refilled rather than replaced, so ArticleList
            // keeps the same ItemsSource.
            _articles.Clear();
            foreach (var article in articles)
            {
                _articles.Add(article);
            }

            StatusLabel.Text = $"Статей: {_articles.Count}";
            _initialDataLoaded = true;
            if (started)
            {
                FinishOperation(true, "Данные обновлены");
            }
        }
        catch (Exception ex)
        {
            // There are three failure paths. If this call owns the operation, it finishes it as
            // failed. If progress was wanted but another operation holds the banner, only a notice
            // is shown and the busy state is left alone. If showProgress is false, the exception
            // goes back to the caller.
            if (started)
            {
                FinishOperation(false, ex.Message);
            }
            else if (showProgress)
            {
                ShowNotice($"Ошибка загрузки: {ex.Message}", false);
            }
            else
            {
                throw;
            }
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // The width is zero or negative before the first layout pass, and no layout should be
        // chosen from it.
        if (Width <= 0)
        {
            return;
        }

        var compact = Width < 840;
        // The layout is rebuilt only when the width crosses the threshold. For example, at 800 the
        // page turns compact, and a resize to 820 returns here with nothing to do.
        if (compact == _isCompactLayout)
        {
            return;
        }

        _isCompactLayout = compact;
        ArticlesPanel.ColumnDefinitions = compact
            ? [new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }]
            : [
                new ColumnDefinition { Width = new GridLength(288) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }];
        ArticlesPanel.RowDefinitions = compact
            ? [new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }]
            : [new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }];

        Grid.SetColumn(ArticlesListCard, 0);
        Grid.SetColumn(ArticleEditorCard, compact ? 0 : 1);
        Grid.SetRow(ArticlesListCard, 0);
        Grid.SetRow(ArticleEditorCard, 0);
        // In compact mode the list card is fixed at 210. A value of -1 clears that request in the
        // wide layout.
        ArticlesListCard.HeightRequest = compact ? 210 : -1;

        ArticleMetaGrid.ColumnDefinitions = compact
            ? [new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }]
            : [
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }];
        ArticleMetaGrid.RowDefinitions = compact
            ? [
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }]
            : [new RowDefinition { Height = GridLength.Auto }];
        Grid.SetColumn(ArticleCategoryField, compact ? 0 : 1);
        Grid.SetRow(ArticleCategoryField, compact ? 1 : 0);

        ScheduleFields.ColumnDefinitions = compact
            ? [new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }]
            : [
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }];
        ScheduleFields.RowDefinitions = compact
            ? [
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }]
            : [new RowDefinition { Height = GridLength.Auto }];
        Grid.SetColumn(ArticlePublishDate, 0);
        Grid.SetColumn(ArticlePublishTime, compact ? 0 : 1);
        Grid.SetRow(ArticlePublishDate, 0);
        Grid.SetRow(ArticlePublishTime, compact ? 1 : 0);

        // The wide layout always shows both cards. The compact layout brings back whichever pane
        // was last chosen.
        if (!compact)
        {
            ArticlesListCard.IsVisible = ArticleEditorCard.IsVisible = true;
            MobileBackToArticlesButton.IsVisible = false;
        }
        else
        {
            ShowMobileArticleEditor(_showingMobileArticleEditor);
        }
    }

    private void SeoField_TextChanged(object? sender, TextChangedEventArgs e) => UpdateSeoCounters();

    private void UpdateSeoCounters()
    {
        // An empty or null field counts as 0 characters.
        ArticleSeoTitleCount.Text = $"{ArticleSeoTitle.Text?.Length ?? 0} символов · ориентир до 60";
        ArticleSeoDescriptionCount.Text = $"{ArticleSeoDescription.Text?.Length ?? 0} символов · ориентир 120–160";
    }

    private void ShowMobileArticleEditor(bool showEditor)
    {
        _showingMobileArticleEditor = showEditor;
        // In the wide layout the choice is only stored, so both cards stay visible.
        if (!_isCompactLayout)
        {
            return;
        }

        ArticlesListCard.IsVisible = !showEditor;
        ArticleEditorCard.IsVisible = showEditor;
        MobileBackToArticlesButton.IsVisible = showEditor;
    }

    private void BackToArticles_Clicked(object? sender, EventArgs e)
    {
        // Clearing the selection lets the same article be picked again and fire SelectionChanged.
        ArticleList.SelectedItem = null;
        ShowMobileArticleEditor(false);
    }

    private void WireButtonAnimations(IView? view)
    {
        if (view is null)
        {
            return;
        }

        if (view is Button button)
        {
            // Add returns false for a button that is already wired, so no duplicate handlers are
            // attached.
            if (!_animatedButtons.Add(button))
            {
                return;
            }

            // A button found while an operation is running is disabled at once, and its state is
            // saved so FinishOperation re-enables it.
            if (_operationBusy)
            {
                _disabledButtonStates[button] = button.IsEnabled;
                button.IsEnabled = false;
            }

            button.Pressed += (_, _) =>
            {
                // Disabled buttons do not shrink when pressed, but the release handler always
                // scales the button back to 1.
                if (!button.IsEnabled) return;
                _ = button.ScaleTo(0.965, 85, Easing.CubicOut);
            };
            button.Released += (_, _) => _ = button.ScaleTo(1, 115, Easing.CubicOut);
            return;
        }

        // The search descends only through these container types. Views of any other kind are not
        // searched for buttons.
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
    /// Removes buttons under the view from both collections, so later operations neither disable
    /// nor restore them.
    /// </summary>
    private void UnregisterAnimatedButtons(IView? view)
    {
        if (view is null)
        {
            return;
        }

        if (view is Button button)
        {
            _animatedButtons.Remove(button);
            _disabledButtonStates.Remove(button);
            return;
        }

        if (view is Border border) UnregisterAnimatedButtons(border.Content);
        else if (view is ScrollView scrollView) UnregisterAnimatedButtons(scrollView.Content);
        else if (view is ContentView contentView) UnregisterAnimatedButtons(contentView.Content);
        else if (view is Layout layout)
        {
            foreach (var child in layout.Children) UnregisterAnimatedButtons(child);
        }
    }

    private bool BeginOperation(string message)
    {
        if (_operationBusy)
        {
            // Returns false when busy. A caller that gets false must not call FinishOperation, or
            // it would end the other operation.
            return false;
        }

        _operationBusy = true;
        PageContainer.InputTransparent = true;
        // Cancels any pending hide, so the banner stays up for the whole operation.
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
            // Resets the scale in case a button was disabled in the middle of its press animation.
            button.Scale = 1;
        }

        return true;
    }

    private void FinishOperation(bool success, string message)
    {
        _operationBusy = false;
        PageContainer.InputTransparent = false;
        // Each button gets back its saved state rather than being enabled outright, so buttons
        // that were already disabled stay disabled.
        foreach (var state in _disabledButtonStates)
        {
            state.Key.IsEnabled = state.Value;
        }

        _disabledButtonStates.Clear();
        ShowNotice(message, success);
    }

    private void ShowNotice(string message, bool success = true)
    {
        // The old source is cancelled before it is disposed, so its HideNoticeAsync stops with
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
        // Started without being awaited. The hide runs on its own after the delay.
        _ = HideNoticeAsync(cancellation);
    }

    private async Task HideNoticeAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(4200, cancellation.Token);
            // Only the newest notice may hide the banner, and the banner is never hidden while an
            // operation shows progress.
            if (ReferenceEquals(_noticeCancellation, cancellation) && !_operationBusy)
            {
                OperationBanner.IsVisible = false;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ExecuteOperationAsync(string progress, Func<Task<string>> action, string failureTitle)
    {
        // Returns without doing anything if another operation is running.
        if (!BeginOperation(progress))
        {
            return;
        }

        try
        {
            // The string that the action returns becomes the success notice.
            FinishOperation(true, await action());
        }
        catch (Exception ex)
        {
            FinishOperation(false, failureTitle + ": " + ex.Message);
            // A failure shows both the banner and a modal alert with the same message.
            await DisplayAlert(failureTitle, ex.Message, "ОК");
        }
    }

    private void ArticleList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Deselection, or a selection that is not an article, is ignored, so the current editor
        // contents stay as they are.
        if (e.CurrentSelection.FirstOrDefault() is SiteArticleEditorModel article)
        {
            ShowArticle(article);
            ShowMobileArticleEditor(true);
        }
    }
}
