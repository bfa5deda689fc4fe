/*
 * Runs the article editor on the site articles page. ShowArticle copies a model into the form
 * fields, and ReadArticle builds a model back from them. Save and delete send that model through
 * _api inside ExecuteOperationAsync, then reload the list. _editingId is the state these steps
 * share: it holds the loaded article's Id, and a value of zero or less means the article has never
 * been saved. Other helpers build a Latin slug from the title, wrap selected body text in Markdown
 * markers, upload images and show an HTML preview in a modal WebView. Handlers that create, save,
 * delete, upload or rewrite text first return early unless AppAccess.CanEdit("SI").
 */
using System.ComponentModel;
using System.Text;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class SiteArticlesPage : ContentPage
{
    /// <summary>
    /// Lowercase alphabet whose character positions index LatinLetters; both hold 33 entries, so
    /// position N in one matches position N in the other.
    /// </summary>
    private static readonly string RussianLetters =
        "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    /// <summary>
    /// Two entries are empty strings, so those letters add nothing to a slug rather than becoming
    /// hyphens.
    /// </summary>
    private static readonly string[] LatinLetters =
    [
        "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m",
        "n", "o", "p", "r", "s", "t", "u", "f", "h", "ts", "ch", "sh", "shch",
        "", "y", "", "e", "yu", "ya"
    ];

    void ShowArticle(SiteArticleEditorModel item)
    {
        _editingId = item.Id;
        ArticleTitle.Text = item.Title;
        ArticleSlug.Text = item.Slug;
        ArticleCategory.Text = item.Category;
        ArticleExcerpt.Text = item.Excerpt;
        ArticleBody.Text = item.Body;
        ArticleCoverUrl.Text = item.CoverUrl;
        ArticleSeoTitle.Text = item.SeoTitle;
        ArticleSeoDescription.Text = item.SeoDescription;
        ArticlePublished.IsToggled = item.IsPublished;
        // The schedule toggle turns on only for a published article whose time is still in the
        // future, so a past publication time shows as an immediate publication.
        ArticleSchedule.IsToggled = item.IsPublished && item.PublishedAt.HasValue && item.PublishedAt.Value > DateTime.UtcNow;
        // With no stored time, the pickers default to 09:00 local time tomorrow, so switching
        // scheduling on starts from a future moment.
        var scheduled = item.PublishedAt?.ToLocalTime() ?? DateTime.Now.AddDays(1).Date.AddHours(9);
        ArticlePublishDate.Date = scheduled.Date;
        ArticlePublishTime.Time = scheduled.TimeOfDay;
        // Runs after every field is set so the schedule hint, cover preview and SEO counters
        // reflect the loaded values, not the previous article.
        RefreshScheduleStatus();
        UpdateCoverPreview();
        UpdateSeoCounters();
    }

    void NewArticle_Clicked(object sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI"))
            return;
        // Clears the list selection so no list row stays highlighted while a blank article is
        // edited.
        ArticleList.SelectedItem = null;
        ShowArticle(new SiteArticleEditorModel());
        ShowMobileArticleEditor(true);
    }

    /// <summary>
    /// Trims every text field and lowercases the slug. Title, Slug and Body fall back to "" so
    /// SaveArticle_Clicked can test their lengths. PublishedAt is set only when both toggles are
    /// on: the picked local date plus time, converted to UTC. For example, 09:00 local at UTC+3 is
    /// sent as 06:00 UTC.
    /// </summary>
    SiteArticleEditorModel ReadArticle() => new()
    {
        Id = _editingId,
        Title = ArticleTitle.Text?.Trim() ?? "",
        Slug = ArticleSlug.Text?.Trim().ToLowerInvariant() ?? "",
        Category = ArticleCategory.Text?.Trim(),
        Excerpt = ArticleExcerpt.Text?.Trim(),
        Body = ArticleBody.Text?.Trim() ?? "",
        CoverUrl = ArticleCoverUrl.Text?.Trim(),
        SeoTitle = ArticleSeoTitle.Text?.Trim(),
        SeoDescription = ArticleSeoDescription.Text?.Trim(),
        IsPublished = ArticlePublished.IsToggled,
        PublishedAt = ArticlePublished.IsToggled && ArticleSchedule.IsToggled
            ? DateTime.SpecifyKind((ArticlePublishDate.Date ?? DateTime.Today).Date + (ArticlePublishTime.Time ?? TimeSpan.Zero), DateTimeKind.Local).ToUniversalTime()
            : null
    };

    async void SaveArticle_Clicked(object sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI"))
            return;
        var article = ReadArticle();
        // Title, slug and body are required; the other fields may stay empty or null.
        if (article.Title.Length == 0 || article.Body.Length == 0 || article.Slug.Length == 0)
        {
            await DisplayAlert("Проверка", "Нужны название, адрес и текст статьи.", "ОК");
            return;
        }

        // Both sides are UTC, so a scheduled time is checked against now regardless of the local
        // zone. PublishedAt is never null here because the schedule toggle is on.
        if (article.IsPublished && ArticleSchedule.IsToggled && article.PublishedAt <= DateTime.UtcNow)
        {
            await DisplayAlert("Проверка", "Для отложенной публикации выберите будущие дату и время.", "ОК");
            return;
        }

        await ExecuteOperationAsync("Сохраняем статью…", async () =>
        {
            var saved = await _api.SaveArticleAsync(article);
            // Keeps the returned Id so later saves and the delete button work on the stored
            // record.
            _editingId = saved.Id;
            await RefreshAsync(false);
            return $"Статья «{saved.Title}» сохранена";
        }, "Статья не сохранена");
    }

    async void DeleteArticle_Clicked(object sender, EventArgs e)
    {
        // An Id of zero or less means the article was never saved, so there is nothing to delete.
        if (!AppAccess.CanEdit("SI") || _editingId <= 0) return;
        if (!await DisplayAlert("Удалить статью?", "Это действие нельзя отменить.", "Удалить", "Отмена")) return;
        await ExecuteOperationAsync("Удаляем статью…", async () =>
        {
            await _api.DeleteArticleAsync(_editingId);
            // Resets the form to an empty article before reloading, so _editingId no longer points
            // at the deleted record.
            ShowArticle(new SiteArticleEditorModel());
            await RefreshAsync(false);
            return "Статья удалена";
        }, "Ошибка удаления");
    }

    void ArticleSchedule_Toggled(object sender, ToggledEventArgs e) => RefreshScheduleStatus();

    void ArticlePublishDate_DateSelected(object sender, DateChangedEventArgs e) => RefreshScheduleStatus();

    void RefreshScheduleStatus()
    {
        ScheduleFields.IsVisible = ArticleSchedule.IsToggled;
        // The hint tells the user that scheduled times are local but sent as UTC, matching the
        // conversion in ReadArticle.
        ScheduleHint.Text = ArticleSchedule.IsToggled
            ? "Время указывается в часовом поясе компьютера; на сервер отправляется UTC."
            : "Публикация включается сразу после сохранения. Отключите переключатель выше, чтобы сохранить черновик.";
    }

    void ArticleCoverUrl_TextChanged(object sender, TextChangedEventArgs e) => UpdateCoverPreview();

    void UpdateCoverPreview()
    {
        var value = ArticleCoverUrl.Text;
        // The preview shows only absolute https addresses; relative paths, http links and invalid
        // text hide it.
        ArticleCoverPreview.IsVisible = Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
        // TryCreate has already accepted value, so the null-forgiving operator is safe on the
        // visible path.
        ArticleCoverPreview.Source = ArticleCoverPreview.IsVisible ? ImageSource.FromUri(new Uri(value!)) : null;
    }

    /// <summary>
    /// Builds the slug from the lowercased title. Cyrillic letters are transliterated and ASCII
    /// letters and digits are kept. Any other run of characters collapses into one hyphen, and no
    /// hyphen is added at the start. For example, "Новый год 2025!" becomes "novyy-god-2025".
    /// </summary>
    void GenerateSlug_Clicked(object sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI"))
            return;
        var result = new StringBuilder();
        foreach (var character in (ArticleTitle.Text ?? "").ToLowerInvariant())
        {
            var index = RussianLetters.IndexOf(character);
            var value = index >= 0 ? LatinLetters[index] : char.IsAsciiLetterOrDigit(character) ? character.ToString() : "-";
            if (value == "-")
            {
                if (result.Length > 0 && result[^1] != '-')
                    result.Append('-');
            }
            else
                result.Append(value);
        }
        // Removes the trailing hyphen that ending punctuation leaves behind.
        var slug = result.ToString().Trim('-');
        // Caps the slug at 180 characters and trims a hyphen the cut may leave at the end.
        ArticleSlug.Text = slug.Length > 180 ? slug[..180].TrimEnd('-') : slug;
    }

    void FormatArticle_Clicked(object sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI") || sender is not Button button) return;
        var body = ArticleBody.Text ?? "";
        // Clamps the cursor and selection so stale values cannot index past the end of the text.
        var start = Math.Clamp(ArticleBody.CursorPosition, 0, body.Length);
        var selectedLength = Math.Clamp(ArticleBody.SelectionLength, 0, body.Length - start);
        var selected = selectedLength > 0 ? body.Substring(start, selectedLength) : "текст";
        // Wraps the selection, or the placeholder "текст" when nothing is selected, in the
        // Markdown marker named by the button's CommandParameter. An unknown parameter inserts the
        // text unchanged.
        var replacement = (button.CommandParameter as string) switch
        {
            "h2" => $"\n## {selected}\n",
            "h3" => $"\n### {selected}\n",
            "bold" => $"**{selected}**",
            "italic" => $"*{selected}*",
            "list" => $"\n- {selected}\n",
            "quote" => $"\n> {selected}\n",
            _ => selected
        };
        // Inserts the replacement and then removes the original selection that follows it. For
        // example, body "ab" with "a" selected and bold gives "**a**ab", then "**a**b".
        ArticleBody.Text = body.Insert(start, replacement).Remove(start + replacement.Length, selectedLength);
        // Places the cursor right after the inserted markup so typing continues there.
        ArticleBody.CursorPosition = Math.Clamp(start + replacement.Length, 0, ArticleBody.Text.Length);
        ArticleBody.Focus();
    }

    async Task<FileResult?> ChooseJournalImageAsync() =>
        await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Выберите изображение JPG, PNG или WEBP",
            FileTypes = FilePickerFileType.Images
        });

    async void UploadArticleCover_Clicked(object sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI")) return;
        FileResult? file;
        // Picker errors are shown in an alert; a null result means the user cancelled, and the
        // method returns silently.
        try { file = await ChooseJournalImageAsync(); }
        catch (Exception exception) { await DisplayAlert("Ошибка выбора файла", exception.Message, "ОК"); return; }
        if (file is null) return;
        await ExecuteOperationAsync("Загружаем обложку…", async () =>
        {
            // Only the cover field changes; the article keeps its old cover until it is saved.
            ArticleCoverUrl.Text = await _api.UploadArticleImageAsync(file);
            return "Обложка загружена. Сохраните статью.";
        }, "Ошибка загрузки обложки");
    }

    async void InsertArticleImage_Clicked(object sender, EventArgs e)
    {
        if (!AppAccess.CanEdit("SI")) return;
        FileResult? file;
        try { file = await ChooseJournalImageAsync(); }
        catch (Exception exception) { await DisplayAlert("Ошибка выбора файла", exception.Message, "ОК"); return; }
        if (file is null) return;
        await ExecuteOperationAsync("Загружаем иллюстрацию…", async () =>
        {
            var url = await _api.UploadArticleImageAsync(file);
            var body = ArticleBody.Text ?? "";
            var cursor = Math.Clamp(ArticleBody.CursorPosition, 0, body.Length);
            // Blank lines around the image keep it a separate Markdown block even when inserted
            // mid-paragraph.
            var block = $"\n\n![Иллюстрация]({url})\n\n";
            ArticleBody.Text = body.Insert(cursor, block);
            ArticleBody.CursorPosition = cursor + block.Length;
            return "Иллюстрация добавлена. Сохраните статью.";
        }, "Ошибка загрузки изображения");
    }

    async void PreviewArticle_Clicked(object sender, EventArgs e)
    {
        // Title, excerpt and cover URL are HTML-encoded before they go into the page; the body is
        // rendered by JournalMarkdown.Render.
        var title = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(ArticleTitle.Text ?? "Без названия");
        var excerpt = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(ArticleExcerpt.Text ?? "");
        var cover = ArticleCoverUrl.Text;
        var coverHtml = Uri.TryCreate(cover, UriKind.Absolute, out var coverUri) && coverUri.Scheme == "https"
            ? $"<img class='cover' src='{System.Text.Encodings.Web.HtmlEncoder.Default.Encode(cover!)}' alt='Обложка' />"
            : "";
        // The $$ raw string leaves single braces in the CSS literal; only {{...}} is interpolated.
        var html = $$"""
        <!doctype html><html lang="ru"><head><meta charset="utf-8" />
        <meta name="viewport" content="width=device-width,initial-scale=1" />
        <style>body{background:#fdfbf7;color:#302d28;font:16px/1.9 Georgia,serif;margin:0;padding:40px 6%;}
        .wrap{max-width:760px;margin:0 auto}h1,h2,h3{font-family:Georgia,serif;line-height:1.2}
        h1{font-size:clamp(34px,5vw,64px)}h2{font-size:34px;margin-top:40px}
        .lead{color:#746b60;font-size:19px}img{max-width:100%;height:auto;display:block;margin:24px auto}
        .cover{max-height:440px;object-fit:contain}a{color:#554e45}
        blockquote{border-left:3px solid #baaa98;padding:8px 16px;background:#f4eee5}
        pre{overflow-x:auto;background:#eee8df;padding:12px}p{margin:0 0 1.4em}
        </style></head><body><main class="wrap">
        <h1>{{title}}</h1><p class="lead">{{excerpt}}</p>{{coverHtml}}
        {{JournalMarkdown.Render(ArticleBody.Text)}}</main></body></html>
        """;
        var preview = new ContentPage { Title = "Предпросмотр статьи", BackgroundColor = Colors.White };
        var close = new Button
        {
            Text = "← Закрыть предпросмотр",
            BackgroundColor = Color.FromArgb("#E6F3F5"),
            TextColor = Color.FromArgb("#3D302B")
        };
        // The close button pops the modal page, returning to the editor with its fields intact.
        close.Clicked += async (_, _) => await preview.Navigation.PopModalAsync();
        var view = new WebView { Source = new HtmlWebViewSource { Html = html } };
        // The WebView takes the star row, so it fills the space below the close button in the auto
        // row.
        Grid.SetRow(view, 1);
        preview.Content = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } },
            Children = { close, view }
        };
        await Navigation.PushModalAsync(preview);
    }
}
