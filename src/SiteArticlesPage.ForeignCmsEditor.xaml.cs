/*
 * Drives a MAUI page that lists the site's journal articles and edits one article at a time.
 * Articles load from the content service and are shown newest first. Picking one fetches the page
 * content again to fill the editor, while save and delete go back through the same service and
 * then reload the list. Three busy flags stop operations from overlapping, and together with
 * _suppressArticleDirty they keep field changes made in code from counting as user edits. Save and
 * delete race the server call against a 30-second timer. On compact widths the list and the editor
 * share the page and swap visibility.
 */
using CommunityToolkit.Maui.Views;
using NorlaRel.Helpers;
using NorlaRel.ViewModel;
using NorlaRel.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace BrireLor;

public partial class SiteArticlesPage : ContentPage
{
    /// <summary>
    /// Runs ServiceHelpers.Init before InitializeComponent, then sets the header and status texts.
    /// Handlers are attached only after InitializeComponent, because the named controls are
    /// assigned there. The first load is started without awaiting; LoadArticlesAsync writes its own
    /// exceptions to StatusLabel instead of throwing them.
    /// </summary>
    public SiteArticlesPage()
    {
        ServiceHelpers.Init();
        InitializeComponent();
        SiteSectionTitle.Text = "Журнал";
        SiteSectionDescription.Text = "Статьи и материалы сайта";
        StatusLabel.Text = "Загружаем данные…";
        // Each of these controls goes through TrackArticleDirty, which ignores changes made while
        // a load, save or delete is running or while _suppressArticleDirty is set.
        ArticleSlug.TextChanged += TrackArticleDirty;
        ArticleCategory.TextChanged += TrackArticleDirty;
        ArticleBody.TextChanged += TrackArticleDirty;
        ArticlePublished.Toggled += TrackArticleDirty;
        ArticleSchedule.Toggled += TrackArticleDirty;
        ArticlePublishDate.DateSelected += TrackArticleDirty;
        ArticlePublishTime.TimeSelected += TrackArticleDirty;
        ArticleSeoTitle.TextChanged += TrackArticleDirty;
        ArticleSeoDescription.TextChanged += TrackArticleDirty;
        _ = LoadArticlesAsync();
    }

    private async Task LoadArticlesAsync()
    {
        try
        {
            var result = await AppServices.ClickContentService.LoadEmbroideryPageContentAsync();
            // A transport error, a result that is not done, or missing content all end here and
            // leave the list as it was. The message shown is the transport status message, else
            // the ApiResult message, else the fixed fallback.
            if (result.IsError || result.Value is not ApiResult apiResult || !apiResult.isDone || apiResult.content is null)
            {
                StatusLabel.Text = result.IsError ? result.Status.Msg : (result.Value as ApiResult)?.Msg ?? "Не удалось загрузить статьи";
                StatusLabel.TextColor = Color.FromArgb("#8B1E17");
                return;
            }

            // Projects each article to a list row. A blank category becomes "Без категории", and
            // the date falls back from PublishedAt to UpdatedAt to CreatedAt. For example, an
            // article with no PublishedAt but with an UpdatedAt sorts by that UpdatedAt.
            _articles = apiResult.content.Articles
                .Select(article => new ArticleListItem
                {
                    Id = article.Id,
                    Title = article.Title,
                    Slug = article.Slug,
                    Category = string.IsNullOrWhiteSpace(article.Category) ? "Без категории" : article.Category,
                    PublishedAt = article.PublishedAt ?? article.UpdatedAt ?? article.CreatedAt,
                    IsVisible = article.IsVisible
                })
                .OrderByDescending(item => item.PublishedAt)
                .ToList();
            ArticleList.ItemsSource = _articles;
            // ResetEditor runs after each successful load, including the reloads at the end of
            // save, delete and a layout switch.
            ResetEditor();
        }
        catch (Exception ex)
        {
            // Exceptions from the service call or the mapping end up in the status label instead
            // of escaping the unawaited call in the constructor.
            StatusLabel.Text = $"Ошибка: {ex.Message}";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
        }
    }

    private async void ArticleList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only an ArticleListItem opens the editor. When the selection is cleared in code,
        // CurrentSelection is empty and the method returns here.
        if (e.CurrentSelection.FirstOrDefault() is not ArticleListItem selected)
            return;
        await EditArticleAsync(selected.Id);
    }

    private async Task EditArticleAsync(int id)
    {
        // Refuses to start while another load, save or delete is running.
        // ConfirmDiscardChangesAsync can then cancel the switch away from the current edits.
        if (_isLoadingArticle || _isSavingArticle || _isDeletingArticle)
            return;
        if (!await ConfirmDiscardChangesAsync())
            return;
        // The flag is set before any field changes, so TrackArticleDirty ignores them. The finally
        // block clears it on every exit path.
        _isLoadingArticle = true;
        _currentArticleId = id;
        SetArticleEditorVisible(true);
        ArticleTitle.Text = "Редактор статьи";
        ShowOperation("Загружаем статью…", busy: true);
        try
        {
            // No single-article request is made here. The whole page content is fetched again and
            // the article is found by Id, so an article removed in the meantime ends in the
            // not-found branch.
            var result = await AppServices.ClickContentService.LoadEmbroideryPageContentAsync();
            var article = result.Value is ApiResult apiResult && apiResult.isDone
                ? apiResult.content?.Articles.FirstOrDefault(item => item.Id == id)
                : null;
            if (article is null)
            {
                StatusLabel.Text = result.IsError ? result.Status.Msg : (result.Value as ApiResult)?.Msg ?? "Статья не найдена";
                StatusLabel.TextColor = Color.FromArgb("#8B1E17");
                // With the id back at 0, DeleteArticle_Clicked treats the editor as having no
                // article selected.
                _currentArticleId = 0;
                ArticleTitle.Text = "Редактор статьи";
                HideOperation();
                return;
            }

            PopulateEditor(article);
            HideOperation();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Ошибка: {ex.Message}";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            _currentArticleId = 0;
            HideOperation();
        }
        finally
        {
            _isLoadingArticle = false;
        }
    }

    /// <summary>
    /// Uses the same guards and discard check as EditArticleAsync. An id of 0 marks an unsaved new
    /// article: save reports it as created and delete refuses it.
    /// </summary>
    private async void NewArticle_Clicked(object? sender, EventArgs e)
    {
        if (_isLoadingArticle || _isSavingArticle || _isDeletingArticle)
            return;
        if (!await ConfirmDiscardChangesAsync())
            return;
        _isLoadingArticle = true;
        _currentArticleId = 0;
        ArticleTitle.Text = "Новая статья";
        // Clearing the list selection lets the same row be picked again later.
        ArticleList.SelectedItem = null;
        SetArticleEditorVisible(true);
        try
        {
            // ClearEditor runs while _isLoadingArticle is set, so its field resets are not
            // tracked. The finally block clears the flag even if ClearEditor throws.
            ClearEditor();
        }
        finally
        {
            _isLoadingArticle = false;
        }
    }

    /// <summary>
    /// Does nothing while an operation is running. Otherwise it hides the editor, which also drops
    /// the current id and the selection. No discard confirmation is asked here.
    /// </summary>
    private void BackToArticles_Clicked(object? sender, EventArgs e)
    {
        if (_isLoadingArticle || _isSavingArticle || _isDeletingArticle)
            return;
        SetArticleEditorVisible(false);
    }

    private async void GenerateSlug_Clicked(object? sender, EventArgs e)
    {
        // Uses ArticleTitle.Text as the source unless it is blank or still reads "Новая статья";
        // in that case the SEO title is used.
        var source = string.IsNullOrWhiteSpace(ArticleTitle.Text) || ArticleTitle.Text == "Новая статья"
            ? ArticleSeoTitle.Text
            : ArticleTitle.Text;
        if (string.IsNullOrWhiteSpace(source))
        {
            await ShowAlertAsync("Слаг", "Сначала укажите название статьи.");
            return;
        }
        // The result replaces any existing slug. MarkEditorDirty is also called directly, in
        // addition to the tracking on ArticleSlug.
        ArticleSlug.Text = Translit(source);
        MarkEditorDirty();
    }

    private async void FormatArticle_Clicked(object? sender, EventArgs e)
    {
        // Only a Button whose CommandParameter is a string gets past this check. An unknown marker
        // maps to an empty insertion, and the method returns without changes.
        if (sender is not Button { CommandParameter: string marker })
            return;
        string insertion = marker switch
        {
            "h2" => "\n\n## Заголовок раздела\n",
            "h3" => "\n\n### Подзаголовок\n",
            "bold" => "**текст**",
            "italic" => "*текст*",
            "list" => "\n- первый пункт\n- второй пункт\n- третий пункт\n",
            "quote" => "\n> Важная мысль или цитата.\n",
            _ => ""
        };
        if (insertion.Length == 0)
            return;
        // A cursor outside the text is clamped to the end. For example, with 10 characters and
        // CursorPosition -1, "bold" is inserted at 10 and the cursor lands at 10 + 9 = 19, just
        // after "**текст**".
        int position = ArticleBody.CursorPosition;
        if (position < 0 || position > (ArticleBody.Text?.Length ?? 0))
            position = ArticleBody.Text?.Length ?? 0;
        ArticleBody.Text = (ArticleBody.Text ?? "").Insert(position, insertion);
        ArticleBody.CursorPosition = position + insertion.Length;
        await Task.Delay(25);
        ArticleBody.Focus();
        MarkEditorDirty();
    }

    /// <summary>
    /// Picks an image, uploads it and inserts a Markdown image link at the cursor, using the same
    /// clamping as FormatArticle_Clicked. Cancelling the picker only hides the busy indicator.
    /// </summary>
    private async void InsertArticleImage_Clicked(object? sender, EventArgs e)
    {
        try
        {
            ShowOperation("Загружаем изображение…", busy: true);
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Выберите изображение для статьи",
                FileTypes = FilePickerFileType.Images
            });
            if (file is null)
            {
                HideOperation();
                return;
            }

            await using var stream = await file.OpenReadAsync();
            // The upload name includes _currentArticleId, so for an unsaved article it starts with
            // "article-0-". The picked stream stays open until the method ends.
            var result = await AppServices.ClickContentService.UploadReferenceImageAsync($"article-{_currentArticleId}-{file.FileName}", stream);
            // Any result that is not a string, or is blank, counts as a failure. The transport
            // status message is preferred over the generic text.
            if (result.Value is not string url || string.IsNullOrWhiteSpace(url))
            {
                HideOperation(result.IsError ? result.Status.Msg : "Сервер не вернул адрес изображения");
                return;
            }

            int position = ArticleBody.CursorPosition;
            var insertion = $"\n\n![{file.FileName}]({url})\n";
            if (position < 0 || position > (ArticleBody.Text?.Length ?? 0))
                position = ArticleBody.Text?.Length ?? 0;
            ArticleBody.Text = (ArticleBody.Text ?? "").Insert(position, insertion);
            ArticleBody.CursorPosition = position + insertion.Length;
            await Task.Delay(25);
            ArticleBody.Focus();
            ShowOperation("Изображение добавлено в текст");
            MarkEditorDirty();
        }
        catch (Exception ex)
        {
            HideOperation($"Не удалось добавить изображение: {ex.Message}");
        }
    }

    /// <summary>
    /// Failures are reported in an alert before the busy indicator is hidden. On success the URL is
    /// stored in ArticleCoverUrl, previewed and marked as a change.
    /// </summary>
    private async void UploadArticleCover_Clicked(object? sender, EventArgs e)
    {
        try
        {
            ShowOperation("Загружаем обложку…", busy: true);
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Загрузить обложку статьи на сервер", FileTypes = FilePickerFileType.Images });
            if (file is null)
            {
                HideOperation();
                return;
            }
            await using var stream = await file.OpenReadAsync();
            // Unlike the body image, the upload name does not include the article id.
            var result = await AppServices.ClickContentService.UploadReferenceImageAsync($"article-cover-{file.FileName}", stream);
            if (result.Value is not string url || string.IsNullOrWhiteSpace(url))
            {
                await ShowAlertAsync("Обложка", result.IsError ? result.Status.Msg : "Сервер не вернул адрес изображения");
                HideOperation();
                return;
            }
            ArticleCoverUrl.Text = url;
            ShowArticleCoverPreview(url);
            MarkEditorDirty();
            HideOperation("Обложка загружена на сервер");
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Обложка", $"Не удалось загрузить обложку:\n{ex.Message}");
            HideOperation();
        }
    }

    /// <summary>
    /// Shows a preview only for an absolute http or https URL after trimming; blank or other text
    /// hides it. Save accepts any absolute URI, so an ftp link is saved but never previewed.
    /// </summary>
    private void ArticleCoverUrl_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var value = e.NewTextValue?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value)) { ArticleCoverPreview.IsVisible = false; return; }
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            ShowArticleCoverPreview(uri.ToString());
        else ArticleCoverPreview.IsVisible = false;
    }

    /// <summary>
    /// Both counters are refreshed on every change, with limits 60 and 160. The dirty mark applies
    /// only when the sender is one of the two SEO fields.
    /// </summary>
    private void SeoField_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateLength(ArticleSeoTitle, ArticleSeoTitleCount, 60);
        UpdateLength(ArticleSeoDescription, ArticleSeoDescriptionCount, 160);
        if (sender == ArticleSeoTitle || sender == ArticleSeoDescription)
            MarkEditorDirty();
    }

    /// <summary>
    /// resetInvalid follows the new toggle value, so it is true when scheduling is turned on and
    /// false when it is turned off. The schedule fields and the hint are shown in turn.
    /// </summary>
    private void ArticleSchedule_Toggled(object? sender, ToggledEventArgs e)
    {
        SyncSchedulePickerMinimums(resetInvalid: e.Value);
        ScheduleFields.IsVisible = e.Value;
        ScheduleHint.IsVisible = !e.Value;
        MarkEditorDirty();
    }

    /// <summary>
    /// Each new date re-syncs the picker minimums with resetInvalid set to true.
    /// </summary>
    private void ArticlePublishDate_DateSelected(object? sender, DateChangedEventArgs e)
    {
        SyncSchedulePickerMinimums(resetInvalid: true);
        MarkEditorDirty();
    }

    /// <summary>
    /// This is the only tracker for the controls wired in the constructor. Changes made while any
    /// busy flag or _suppressArticleDirty is set are ignored.
    /// </summary>
    private void TrackArticleDirty(object? sender, EventArgs e)
    {
        if (!_isLoadingArticle && !_isSavingArticle && !_isDeletingArticle && !_suppressArticleDirty)
            MarkEditorDirty();
    }

    /// <summary>
    /// Needs a loaded article (id above 0) and a confirmation before the delete request is sent.
    /// </summary>
    private async void DeleteArticle_Clicked(object? sender, EventArgs e)
    {
        if (_isLoadingArticle || _isSavingArticle || _isDeletingArticle)
            return;
        if (_currentArticleId <= 0)
        {
            await ShowAlertAsync("Статья не выбрана", "Выберите статью в списке.");
            return;
        }
        if (!await ShowConfirmAsync("Удалить статью?", "Удаление необратимо. Изображения в тексте останутся на сервере, но статья исчезнет из журнала."))
            return;
        _isDeletingArticle = true;
        ArticleTitle.Text = "Удаление…";
        StatusLabel.Text = "";
        ShowOperation("Удаляем статью…", busy: true);
        // The linked source is cancelled when the session token fires or when Cancel is called on
        // timeout. The using statement disposes it when the method returns.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(AppServices.Client.SessionCancellationToken);
        var deleting = AppServices.ClickContentService.DeleteArticleAsync(_currentArticleId, request.Token);
        var delay = Task.Delay(TimeSpan.FromSeconds(30));
        // Waits for whichever finishes first, the delete or the 30-second timer; the timer itself
        // is not cancelled.
        var completed = await Task.WhenAny(deleting, delay);
        // Every early return below clears _isDeletingArticle by hand, because this method has no
        // finally block.
        if (completed == delay)
        {
            request.Cancel();
            StatusLabel.Text = "Превышено время удаления";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            ArticleTitle.Text = "Редактор статьи";
            HideOperation("Нет ответа от сервера");
            _isDeletingArticle = false;
            return;
        }
        // A faulted task reports its innermost exception message. A cancelled task has no
        // Exception, so the fixed text is shown instead.
        if (deleting.IsFaulted || deleting.IsCanceled)
        {
            StatusLabel.Text = deleting.Exception?.GetBaseException().Message ?? "Не удалось удалить статью";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            ArticleTitle.Text = "Редактор статьи";
            HideOperation("Не удалось удалить статью");
            _isDeletingArticle = false;
            return;
        }
        // Awaiting here does not block, because the WhenAny above shows the task has already
        // finished. It only unwraps the result.
        var result = await deleting;
        if (result.IsError || result.Value is not ApiResult apiResult || !apiResult.isDone)
        {
            StatusLabel.Text = result.IsError ? result.Status.Msg : (result.Value as ApiResult)?.Msg ?? "Не удалось удалить статью";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            ArticleTitle.Text = "Редактор статьи";
            HideOperation(result.IsError ? result.Status.Msg : (result.Value as ApiResult)?.Msg);
            _isDeletingArticle = false;
            return;
        }
        // The id is cleared before the reload, so the editor no longer points at the deleted
        // article.
        _currentArticleId = 0;
        StatusLabel.Text = "Статья удалена";
        StatusLabel.TextColor = Colors.DarkGreen;
        await LoadArticlesAsync();
        ArticleTitle.Text = "Редактор статьи";
        HideOperation();
        _isDeletingArticle = false;
    }

    /// <summary>
    /// Validates the fields first, then builds a ClickArticle and sends it with the same 30-second
    /// race and linked cancellation as delete.
    /// </summary>
    private async void SaveArticle_Clicked(object? sender, EventArgs e)
    {
        if (_isLoadingArticle || _isSavingArticle || _isDeletingArticle)
            return;
        var slug = ArticleSlug.Text?.Trim();
        var category = ArticleCategory.Text?.Trim();
        var body = ArticleBody.Text?.Trim();
        // Slug and body are required after trimming; category, excerpt and SEO fields may be
        // empty.
        if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(body))
        {
            await ShowAlertAsync("Проверьте поля", "Заполните адрес страницы и текст статьи.");
            return;
        }
        // The cover field is checked only when it has text, and then it must parse as an absolute
        // URI.
        if (!Uri.TryCreate(ArticleCoverUrl.Text?.Trim(), UriKind.Absolute, out _) && !string.IsNullOrWhiteSpace(ArticleCoverUrl.Text))
        {
            await ShowAlertAsync("Обложка", "Укажите корректную ссылку на изображение или оставьте поле пустым.");
            return;
        }
        // TryGetPublishDate supplies both the date and the message shown when it fails; nothing is
        // sent in that case.
        if (!TryGetPublishDate(out var scheduledPublishDate, out var publishDateError))
        {
            await ShowAlertAsync("Дата публикации", publishDateError);
            return;
        }
        // The flag is set only after validation, so a failed check leaves the page free for other
        // operations.
        _isSavingArticle = true;
        // Id, visibility and schedule state are read before the request, so the success message
        // uses the values that were sent. A new article is sent with id 0.
        var id = _currentArticleId;
        var visible = ArticlePublished.IsToggled;
        var scheduled = ArticleSchedule.IsToggled;
        // A blank title falls back to "Новая статья", a blank category to "вдохновение" and a
        // blank cover to null; empty SEO strings are sent as "" rather than null.
        var article = new ClickArticle
        {
            Id = id,
            Slug = slug,
            Title = string.IsNullOrWhiteSpace(ArticleTitle.Text) ? "Новая статья" : ArticleTitle.Text.Trim(),
            PublishedAt = scheduledPublishDate,
            Category = string.IsNullOrWhiteSpace(category) ? "вдохновение" : category,
            Excerpt = ArticleExcerpt.Text?.Trim() ?? "",
            Body = body,
            Cover = string.IsNullOrWhiteSpace(ArticleCoverUrl.Text) ? null : new ClickImage { Src = ArticleCoverUrl.Text.Trim() },
            Seo = new ClickSeo { Title = ArticleSeoTitle.Text?.Trim() ?? "", Description = ArticleSeoDescription.Text?.Trim() ?? "" },
            IsVisible = visible
        };
        ArticleTitle.Text = "Сохранение…";
        ShowOperation("Сохраняем статью…", busy: true);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(AppServices.Client.SessionCancellationToken);
        var saving = AppServices.ClickContentService.SaveArticleAsync(article, request.Token);
        var delay = Task.Delay(TimeSpan.FromSeconds(30));
        var completed = await Task.WhenAny(saving, delay);
        if (completed == delay)
        {
            request.Cancel();
            StatusLabel.Text = "Превышено время сохранения статьи";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            ArticleTitle.Text = article.Title;
            HideOperation("Нет ответа от сервера");
            _isSavingArticle = false;
            return;
        }
        if (saving.IsFaulted || saving.IsCanceled)
        {
            StatusLabel.Text = saving.Exception?.GetBaseException().Message ?? "Не удалось сохранить статью";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            ArticleTitle.Text = article.Title;
            HideOperation("Не удалось сохранить статью");
            _isSavingArticle = false;
            return;
        }
        var result = await saving;
        // Unlike delete, a successful save also needs non-null content.
        if (result.IsError || result.Value is not ApiResult apiResult || !apiResult.isDone || apiResult.content is null)
        {
            StatusLabel.Text = result.IsError ? result.Status.Msg : (result.Value as ApiResult)?.Msg ?? "Не удалось сохранить статью";
            StatusLabel.TextColor = Color.FromArgb("#8B1E17");
            ArticleTitle.Text = article.Title;
            HideOperation(result.IsError ? result.Status.Msg : (result.Value as ApiResult)?.Msg);
            _isSavingArticle = false;
            return;
        }
        // The message is picked in order: a new article (id 0 or below), then scheduled, then
        // visible, else draft. For example, id 7 with schedule off and published on gives "Статья
        // сохранена и опубликована".
        StatusLabel.Text = id <= 0 ? "Статья создана" : scheduled ? "Публикация запланирована" : visible ? "Статья сохранена и опубликована" : "Статья сохранена как черновик";
        StatusLabel.TextColor = Colors.DarkGreen;
        HideOperation();
        await LoadArticlesAsync();
        _isSavingArticle = false;
    }

    /// <summary>
    /// Escapes the slug and appends it as an article parameter to the service's preview URL. The
    /// embedded browser is tried first, and the system launcher only when that result is not a
    /// success. Errors, including a URI that fails to parse, end in an alert.
    /// </summary>
    private async void PreviewArticle_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var slug = Uri.EscapeDataString(ArticleSlug.Text?.Trim() ?? "");
            var uri = new Uri($"{AppServices.ClickContentService.GetCanvasPreviewUrl()}&article={slug}");
            var browserResult = await AppServices.ClickContentService.OpenCanvasInEmbeddedBrowserAsync(uri);
            if (browserResult.IsSuccess)
                return;
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Предпросмотр", $"Сохраните статью или проверьте сайт.\n{ex.Message}");
        }
    }

    /// <summary>
    /// Lower-cases the trimmed text and maps Cyrillic letters through the table, keeping every
    /// other character. For example, "Новая статья!" becomes "novaya statya!", then
    /// "novaya-statya!", then "novaya-statya-", and finally "novaya-statya".
    /// </summary>
    private static string Translit(string text)
    {
        var map = new Dictionary<char, string>
        {
            ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "e",
            ['ж'] = "zh", ['з'] = "z", ['и'] = "i", ['й'] = "y", ['к'] = "k", ['л'] = "l", ['м'] = "m",
            ['н'] = "n", ['о'] = "o", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u",
            ['ф'] = "f", ['х'] = "h", ['ц'] = "ts", ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "sch", ['ъ'] = "",
            ['ы'] = "y", ['ь'] = "", ['э'] = "e", ['ю'] = "yu", ['я'] = "ya"
        };

        var sb = new System.Text.StringBuilder();
        foreach (var ch in text.Trim().ToLowerInvariant())
        {
            sb.Append(map.TryGetValue(ch, out var value) ? value : ch);
        }

        var slug = sb.ToString().Trim();
        // Split with a null separator array splits on whitespace, and RemoveEmptyEntries drops the
        // gaps, so "a  b" becomes "a-b".
        slug = string.Join("-", slug.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // char.IsLetterOrDigit also keeps letters outside the table, such as Latin letters,
        // unchanged.
        slug = new string(slug.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '-').ToArray());
        while (slug.Contains("--", StringComparison.Ordinal)) slug = slug.Replace("--", "-", StringComparison.Ordinal);
        var trimmed = slug.Trim('-');
        // A slug longer than 96 characters is cut to 96, and any hyphen left at the cut is
        // removed.
        return trimmed.Length > 96 ? trimmed[..96].TrimEnd('-') : trimmed;
    }

    private async void Page_SizeChanged(object? sender, EventArgs e)
    {
        // The comparison reads the old _compactLayout before the assignment stores the new one, so
        // the method goes on only when the width crosses the threshold. For example, 1200 to 1000
        // switches to compact, while 1000 to 900 returns at once. The new mode stays stored even
        // if the discard is declined.
        if (_compactLayout == (_compactLayout = IsCompactLayout(Width)))
            return;
        // The reload resets the editor, so unsaved edits are confirmed first, as on a new pick.
        if (!await ConfirmDiscardChangesAsync())
            return;

        await LoadArticlesAsync();
    }

    /// <summary>
    /// Widths below 1100 count as compact; exactly 1100 counts as wide.
    /// </summary>
    private bool IsCompactLayout(double width) => width < 1100;

    /// <summary>
    /// Hiding drops the current id, the selection and the title in every layout. The pane
    /// visibility and column changes apply only in compact mode.
    /// </summary>
    private void SetArticleEditorVisible(bool visible)
    {
        if (!visible)
        {
            _currentArticleId = 0;
            ArticleList.SelectedItem = null;
            ArticleTitle.Text = "Редактор статьи";
            StatusLabel.Text = "Выберите материал";
            StatusLabel.TextColor = Colors.DarkSlateGray;
        }

        if (_compactLayout)
        {
            ArticleList.IsVisible = !visible;
            ArticleEditorCard.IsVisible = visible;
            MobileBackToArticlesButton.IsVisible = visible;
            NewArticleButton.IsVisible = !visible;
            ArticlesListCard.IsVisible = !visible;
            // In compact mode one pane takes the whole width: the list column is 240 or 0, and the
            // editor column is one star or 0.
            ArticlesPanel.ColumnDefinitions[0].Width = visible ? new GridLength(0) : new GridLength(240);
            ArticlesPanel.ColumnDefinitions[1].Width = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
    }

    /// <summary>
    /// Fields are reset while _suppressArticleDirty is set, with TextSample as the body.
    /// ResetEditorBaseline is called only after the flag is cleared and every field holds its new
    /// value.
    /// </summary>
    private void ClearEditor()
    {
        _suppressArticleDirty = true;
        _currentArticleId = 0;
        ArticleTitle.Text = "Новая статья";
        ArticleSlug.Text = "";
        ArticleCategory.Text = "";
        ArticleExcerpt.Text = "";
        ArticleBody.Text = TextSample();
        ArticleCoverUrl.Text = "";
        ArticleCoverPreview.IsVisible = false;
        ArticleSeoTitle.Text = "";
        ArticleSeoDescription.Text = "";
        UpdateLength(ArticleSeoTitle, ArticleSeoTitleCount, 60);
        UpdateLength(ArticleSeoDescription, ArticleSeoDescriptionCount, 160);
        ArticlePublished.IsToggled = false;
        ArticleSchedule.IsToggled = false;
        StatusLabel.Text = "Новая статья";
        StatusLabel.TextColor = Colors.DarkSlateGray;
        _suppressArticleDirty = false;
        ResetEditorBaseline();
    }

    /// <summary>
    /// Works like ClearEditor for a loaded article: values are written while _suppressArticleDirty
    /// is set, scheduling is always switched off, and ResetEditorBaseline runs after the last field
    /// change.
    /// </summary>
    private void PopulateEditor(ClickArticle article)
    {
        _suppressArticleDirty = true;
        _currentArticleId = article.Id;
        ArticleTitle.Text = article.Title;
        ArticleSlug.Text = article.Slug;
        ArticleCategory.Text = article.Category;
        ArticleExcerpt.Text = article.Excerpt;
        ArticleBody.Text = article.Body;
        ArticleCoverUrl.Text = article.Cover?.Src;
        // The preview is shown only when the cover source is not blank.
        if (!string.IsNullOrWhiteSpace(article.Cover?.Src)) ShowArticleCoverPreview(article.Cover.Src);
        else ArticleCoverPreview.IsVisible = false;
        ArticleSeoTitle.Text = article.Seo?.Title ?? "";
        ArticleSeoDescription.Text = article.Seo?.Description ?? "";
        UpdateLength(ArticleSeoTitle, ArticleSeoTitleCount, 60);
        UpdateLength(ArticleSeoDescription, ArticleSeoDescriptionCount, 160);
        ArticlePublished.IsToggled = article.IsVisible;
        ArticleSchedule.IsToggled = false;
        StatusLabel.Text = $"Статья ID: {article.Id}";
        _suppressArticleDirty = false;
        ResetEditorBaseline();
    }
}
