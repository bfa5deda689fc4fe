/*
 * Drives the admin UI through the "Сайт" sections and the B2B leads page with the host driver,
 * then checks what each action left in the backend store. Each test signs in, opens a section,
 * taps, types and answers dialogs through `Ui`, and reads the outcome three ways: the rendered
 * page text from `Ui.Show()`, the banner label or a private page field read by reflection, and the
 * store's work-mode data read under `Store.Gate`. Seeding happens before the page opens, so the
 * page's first load already sees the seeded rows. The B2B tests go on into the supply and
 * manufacturing editors and check that saving there links the draft and marks the lead processed.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using BrireLor.Backend;
using BrireLor.Host;
using Xunit;

namespace BrireLor.Tests;

/// <summary>The "Сайт" sections (work mode) and the B2B leads, as the admin uses them.</summary>
public class SiteTests : AppTest
{
    /// <summary>
    /// Rouble amounts are rendered with U+00A0 as the thousands separator, so expected strings such
    /// as "3 150 ₽" must be built with this constant and not with a plain space.
    /// </summary>
    private const string Nbsp = "\u00A0";

    /// <summary>
    /// The work-mode data set that the site sections read and write. The `!` asserts that the store
    /// has it. Tests reach it only through `Held` and `Seed`.
    /// </summary>
    private static Store.Data Work => Store.For("work")!;

    /// <summary>
    /// Signs in, opens the "Сайт" menu entry and then the named section inside it. The driver is
    /// returned so a caller can chain on it.
    /// </summary>
    private HostDriver OpenSite(string section)
    {
        SignIn();
        Ui.Open("Сайт");
        Ui.Open(section);
        return Ui;
    }

    /// <summary>
    /// Runs the read while holding `Store.Gate`, so it sees the data at a moment when no other
    /// holder of that lock is changing it. The result is returned out of the lock.
    /// </summary>
    private static T Held<T>(Func<Store.Data, T> read)
    {
        lock (Store.Gate) return read(Work);
    }

    /// <summary>
    /// Changes the work data under the same lock. The tests call it before `OpenSite`, so the rows
    /// are there when the page does its first load.
    /// </summary>
    private static void Seed(Action<Store.Data> change)
    {
        lock (Store.Gate) change(Work);
    }

    /// <summary>A field of the current page (an x:Name or the page's own state).</summary>
    private T? PageField<T>(string name) => Ui.Host.Ui.Invoke(() =>
    {
        // Runs on the UI thread through `Invoke`. The field is looked up by name among instance
        // fields, public or not. An unknown name makes `GetField` return null, and the `!` then
        // turns that into a NullReferenceException. A wrong `T` throws on the cast.
        var page = Ui.CurrentPage!;
        return (T?)page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(page);
    });

    /// <summary>
    /// The page's status banner. Saves and deletes report their outcome here rather than in a
    /// dialog.
    /// </summary>
    private string Banner() => PageField<Label>("OperationMessage")!.Text;

    /// <summary>
    /// Writes fixed bytes from a base64 literal into `cover.png` in the test data folder. It queues
    /// that path so the next file pick the page makes returns it. The path is returned so the
    /// caller can compare the uploaded bytes with the file.
    /// </summary>
    private string PickedImage()
    {
        var path = Path.Combine(DataFolder, "cover.png");
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
        Ui.Host.FilesToPick.Enqueue(path);
        return path;
    }


    /// <summary>
    /// Starts a new article and fills title, slug and body. Saving is left to the caller, so a test
    /// can set more fields first.
    /// </summary>
    private void WriteArticle(string title, string slug, string body)
    {
        Ui.Tap("NewArticleButton");
        Ui.Set("ArticleTitle", title);
        Ui.Set("ArticleSlug", slug);
        Ui.Set("ArticleBody", body);
    }

    // ---- Журнал ----

    [Fact]
    public void PublishesANewArticleWithAnUploadedCover()
    {
        OpenSite("Журнал");
        Ui.Tap("NewArticleButton");
        Ui.Set("ArticleTitle", "Как раскрывается древесный аромат");
        // The slug is generated from the title. The expected "kak-raskryvaetsya-drevesnyy-aromat"
        // in the list row is that generated slug.
        Ui.Tap("Создать адрес из названия");
        Ui.Set("ArticleBody", "Первый абзац.");
        var image = PickedImage();
        Ui.Tap("UploadArticleCoverButton");
        Ui.Check("ArticlePublished", true);
        // The first save publishes the article with its cover. The excerpt is then set and saved
        // again, and `Single()` below proves the second save updated the same article instead of
        // adding one.
        Ui.Tap("SaveArticleButton");
        Ui.Set("ArticleExcerpt", "О кедре и сандале.");
        Ui.Tap("SaveArticleButton");

        var shown = Ui.Show();
        Assert.Contains("ArticleList: 1 шт.", shown);
        Assert.Contains("● Опубликована · Как раскрывается древесный аромат (kak-raskryvaetsya-drevesnyy-aromat)", shown);
        Assert.Contains("Статья «Как раскрывается древесный аромат» сохранена", Banner());
        var article = Held(d => d.SiteArticles.Single());
        Assert.Equal("О кедре и сандале.", article.Excerpt);
        // Publishing without a schedule stamps `PublishedAt` no later than the moment of the
        // check.
        Assert.True(article.PublishedAt <= DateTime.UtcNow);
        // Uploaded media lives in the shared store, not in the work data. The article's cover URL
        // is `Store.MediaAddress` followed by the stored file name.
        var media = Store.Shared.SiteMedia.Single();
        Assert.Equal(Store.MediaAddress + media.FileName, article.CoverUrl);
        Assert.Equal(File.ReadAllBytes(image), media.Bytes);
    }

    [Fact]
    public void PreviewsTheArticleWithItsImage()
    {
        OpenSite("Журнал");
        // The body uses a heading, bold and a two-item list so the preview can check how each one
        // is rendered to HTML.
        WriteArticle("Свет", "svet", "## Вечер\n**Тепло** свечи\n- воск\n- фитиль");
        PickedImage();
        // Inserts the picked image into the body. Only one file is queued, so `SiteMedia` ends up
        // with a single entry.
        Ui.Tap("InsertArticleImageButton");
        Ui.Tap("Предпросмотр");

        Assert.Equal("Предпросмотр статьи", Ui.CurrentPage?.Title);
        // The preview page's content is a Grid holding exactly one WebView. Its HTML source is
        // read on the UI thread.
        var html = Ui.Host.Ui.Invoke(() => ((HtmlWebViewSource)((Grid)((ContentPage)Ui.CurrentPage!).Content).Children.OfType<WebView>().Single().Source).Html);
        Assert.Contains("<h2>Вечер</h2>", html);
        Assert.Contains("<strong>Тепло</strong>", html);
        // List items are expected one per line, with newline separators inside the `ul`.
        Assert.Contains("<ul>\n<li>воск</li>\n<li>фитиль</li>\n</ul>", html);
        Assert.Contains($"<img src=\"{Store.MediaAddress}{Store.Shared.SiteMedia.Single().FileName}\" alt=\"Иллюстрация\" />", html);
        Ui.Tap("← Закрыть предпросмотр");
        // Closing the preview returns to the articles page rather than leaving the section.
        Assert.IsType<SiteArticlesPage>(Ui.CurrentPage);
    }

    [Fact]
    public void DeletesAnArticle()
    {
        // Seeds an article with id 7 before the page loads, so it is the only row in the list.
        Seed(d => d.SiteArticles.Add(new SiteArticle { Id = 7, Title = "Старое", Slug = "staroe", Body = "…" }));
        OpenSite("Журнал");
        Ui.Tap("ArticleList#0");
        // Tapping row 0 loads the article into the editor. The title field confirms which article
        // is open before the delete.
        Assert.Equal("Старое", PageField<Entry>("ArticleTitle")!.Text);
        Ui.Tap("DeleteArticleButton");
        // The delete asks for confirmation, and "Удалить" is the confirming answer.
        Ui.Answer("Удалить");

        Assert.Contains("ArticleList: 0 шт.", Ui.Show());
        Assert.Empty(Held(d => d.SiteArticles));
    }

    [Fact]
    public void AnArticleNeedsATitleAnAddressAndAText()
    {
        OpenSite("Журнал");
        Ui.Tap("NewArticleButton");
        Ui.Set("ArticleTitle", "Без текста");
        // The title and the generated slug are set but the body stays empty, so validation refuses
        // the save before anything is stored.
        Ui.Tap("Создать адрес из названия");
        Ui.Tap("SaveArticleButton");

        Assert.Contains("Нужны название, адрес и текст статьи.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Empty(Held(d => d.SiteArticles));
    }

    [Fact]
    public void AScheduledPublicationMustBeInTheFuture()
    {
        OpenSite("Журнал");
        WriteArticle("Зимние вечера", "zimnie-vechera", "Текст.");
        Ui.Check("ArticlePublished", true);
        Ui.Check("ArticleSchedule", true);
        // Yesterday's date with scheduling on must be refused with a dialog, and nothing is
        // stored.
        Ui.Set("ArticlePublishDate", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
        Ui.Tap("SaveArticleButton");
        Assert.Contains("выберите будущие дату и время", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Empty(Held(d => d.SiteArticles));

        // Moving the date two days ahead at 09:00 local time passes the check, and the article is
        // listed as scheduled.
        Ui.Set("ArticlePublishDate", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"));
        Ui.Set("ArticlePublishTime", "09:00");
        Ui.Tap("SaveArticleButton");
        Assert.Contains("◷ Запланирована · Зимние вечера", Ui.Show());
        // The local date and time is stored in UTC. For example, today + 2 days at 09:00 local is
        // compared after `ToUniversalTime()`.
        Assert.Equal(DateTime.Today.AddDays(2).AddHours(9).ToUniversalTime(), Held(d => d.SiteArticles.Single().PublishedAt));
    }

    [Fact]
    public void ATakenAddressIsRefused()
    {
        Seed(d => d.SiteArticles.Add(new SiteArticle { Id = 1, Title = "Лаванда", Slug = "lavanda", Body = "…" }));
        OpenSite("Журнал");
        // "Lavanda" differs from the seeded "lavanda" only in case. The server's 409 names the
        // lower-case address, so the taken-address check treats the two as the same slug.
        WriteArticle("Ещё о лаванде", "Lavanda", "Текст.");
        Ui.Tap("SaveArticleButton");

        Assert.Contains("Статья не сохранена — API 409: Адрес «lavanda» уже занят другой статьёй.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        // The refused article leaves only the seeded one in the store.
        Assert.Single(Held(d => d.SiteArticles));
    }

    // ---- Подбор ароматов ----

    [Fact]
    public void AddsAFamilyAndSavesTheScentProfile()
    {
        OpenSite("Подбор ароматов");
        Ui.Pick("ScentProductPicker", "Свеча «Лаванда» 200 мл");
        // Adding a family asks two questions in turn: its title, then its description. The code
        // "drevesnye" is derived from the title.
        Ui.Tap("AddFamilyButton");
        Ui.Answer("Древесные");
        Ui.Answer("Кедр, сандал, ветивер");
        // Picking "2" is expected to store intensity 3, so the picker's entry and the stored value
        // differ by one.
        Ui.Pick("ScentIntensity", "2");
        Ui.Tap("SaveScentButton");

        Assert.Contains("Профиль «Свеча «Лаванда» 200 мл» сохранён", Banner());
        var option = Held(d => d.SiteScentOptions.Single());
        Assert.Equal(("family", "drevesnye", "Древесные", true), (option.Kind, option.Code, option.Title, option.IsActive));
        var profile = Held(d => d.SiteScentProfiles.Single());
        // Product 1 is the lavender candle picked above. The new family is attached to its profile
        // and the profile is saved as active.
        Assert.Equal((1L, 3, true), (profile.ProductId, profile.Intensity, profile.IsActive));
        Assert.Equal(["drevesnye"], profile.Families);
    }

    [Fact]
    public void OnlyAnInactiveProfileMayHaveNoFamily()
    {
        OpenSite("Подбор ароматов");
        Ui.Pick("ScentProductPicker", "Диффузор «Кедр» 100 мл");
        // An active profile with no family is refused and no profile is stored. After
        // `ScentIsActive` is switched off, the same empty profile saves, inactive.
        Ui.Tap("SaveScentButton");
        Assert.Contains("Для активного профиля выберите хотя бы одно семейство.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Empty(Held(d => d.SiteScentProfiles));

        Ui.Check("ScentIsActive", false);
        Ui.Tap("SaveScentButton");
        Assert.False(Held(d => d.SiteScentProfiles.Single(p => p.ProductId == 2).IsActive));
    }

    [Fact]
    public void AHiddenOptionStaysOnTheProfileThatUsesIt()
    {
        Seed(d =>
        {
            // A seeded option is active unless told otherwise. The seeded profile of product 1
            // uses it.
            d.SiteScentOptions.Add(new ScentOption { Kind = "family", Code = "cvetochnye", Title = "Цветочные", SortOrder = 10 });
            d.SiteScentProfiles.Add(new ScentProfile { ProductId = 1, Families = ["cvetochnye"] });
        });
        OpenSite("Подбор ароматов");
        Ui.Pick("ScentProductPicker", "Свеча «Лаванда» 200 мл");
        // Editing an option asks three questions: title, description, and whether it stays active.
        // "Нет" hides it.
        Ui.Tap("Изм.");
        Ui.Answer("Цветочные");
        Ui.Answer("Весенний букет");
        Ui.Answer("Нет");

        // A hidden option still shows on a profile that uses it, marked "(скрыто)". Its checkbox
        // stays on but disabled, so it cannot be newly chosen or silently dropped.
        Assert.Contains("Label: Цветочные (скрыто)", Ui.Show());
        Assert.Contains("CheckBox: on (disabled)", Ui.Show());
        Assert.False(Held(d => d.SiteScentOptions.Single().IsActive));
        Assert.Equal("Весенний букет", Held(d => d.SiteScentOptions.Single().Description));
    }

    [Fact]
    public void DeletesAScentProfile()
    {
        // Seeds a profile for product 1 so there is one to delete.
        Seed(d => d.SiteScentProfiles.Add(new ScentProfile { ProductId = 1, Intensity = 1 }));
        OpenSite("Подбор ароматов");
        Ui.Pick("ScentProductPicker", "Свеча «Лаванда» 200 мл");
        Ui.Tap("DeleteScentButton");
        Ui.Answer("Удалить");

        Assert.Contains("Профиль «Свеча «Лаванда» 200 мл» удалён", Banner());
        Assert.Empty(Held(d => d.SiteScentProfiles));
    }

    // ---- Главная и миры ----

    [Fact]
    public void SavesAHomeBlockAndRestoresItsDefault()
    {
        OpenSite("Главная и миры");
        // The section picker starts on the home hero block. Changing only the heading and saving
        // stores one section row. The row keeps the default accent, as the assert below shows.
        Ui.Set("ContentHeading", "Свет");
        Ui.Tap("ContentSaveButton");
        Assert.Contains("Label ContentCurrentState: Настроенный блок опубликован на сайте.", Ui.Show());
        var section = Held(d => d.SiteSections.Single());
        Assert.Equal(("home-hero", "Свет", "имеет свой мир."), (section.Key, section.Heading, section.Accent));

        // Restoring the default deletes the stored row after confirmation, and the form shows the
        // built-in heading "Аромат" again.
        Ui.Tap("ContentRestoreButton");
        Ui.Answer("Вернуть");
        Assert.Contains("Entry ContentHeading: \"Аромат\"", Ui.Show());
        Assert.Empty(Held(d => d.SiteSections));
    }

    [Fact]
    public void CreatesAndDeletesAWorld()
    {
        OpenSite("Главная и миры");
        // A new world takes its name from a prompt. Its key is "world-" plus the transliterated
        // name, and it is stored with sort order 50.
        Ui.Tap("ContentNewWorldButton");
        Ui.Answer("Морской бриз");
        Ui.Set("ContentDescription", "Соль, ветер и тёплый песок.");
        Ui.Tap("ContentSaveButton");
        var world = Held(d => d.SiteSections.Single());
        Assert.Equal(("world-morskoy-briz", "Морской бриз", 50), (world.Key, world.Heading, world.SortOrder));

        // Deleting the world removes its row and sends the picker back to the first home block.
        // That block has a default to restore but is not a world, so the delete button is
        // disabled.
        Ui.Tap("ContentDeleteWorldButton");
        Ui.Answer("Удалить");
        Assert.Empty(Held(d => d.SiteSections));
        var shown = Ui.Show();
        Assert.Contains("Picker ContentSectionPicker: Главная · Первый экран", shown);
        Assert.DoesNotContain("Морской бриз", shown);
        // The first block has a default to restore and is no world to delete.
        Assert.Contains("Button ContentRestoreButton: [Вернуть исходный блок]\n", shown);
        Assert.Contains("Button ContentDeleteWorldButton: [Удалить мир] (disabled)", shown);
    }

    [Fact]
    public void SavesTheFeaturedProducts()
    {
        OpenSite("Главная и миры");
        // The featured block keeps an ordered list of product ids. Adding product 2 shows it as
        // item 1 before the save.
        Ui.Pick("ContentSectionPicker", "Главная · Подборка товаров");
        Ui.Pick("ContentProductPicker", "Диффузор «Кедр» 100 мл");
        Ui.Tap("ContentAddProductButton");
        Assert.Contains("1. Диффузор «Кедр» 100 мл (ID 2)", Ui.Show());
        Ui.Tap("ContentSaveButton");

        Assert.Equal([2L], Held(d => d.SiteSections.Single(s => s.Key == "home-featured").ProductIds));
    }

    [Fact]
    public void APublishedBlockNeedsItsAccent()
    {
        OpenSite("Главная и миры");
        // Clearing the accent of a published block makes the save fail with a dialog, so no
        // section row is written.
        Ui.Set("ContentAccent", "");
        Ui.Tap("ContentSaveButton");

        Assert.Contains("Для опубликованного блока необходим заголовок и выделенная часть.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Empty(Held(d => d.SiteSections));
    }

    // ---- Доставка ----

    [Fact]
    public void SavesAndResetsTheFreeDeliveryPolicy()
    {
        OpenSite("Доставка");
        // Turns on the free-delivery override with a 4000 ₽ minimum and a 1500 g maximum, plus
        // automatic shipment creation.
        Ui.Check("CdekFreeSwitch", true);
        Ui.Set("CdekMinOrderEntry", "4000");
        Ui.Set("CdekMaxWeightEntry", "1500");
        Ui.Check("CdekAutoShipmentSwitch", true);
        Ui.Tap("CdekSaveButton");
        Assert.Contains("CdekPolicyStatus: Настройки доставки и создания отправлений сохранены.", Ui.Show());
        var policy = Held(d => d.SiteCdekPolicy);
        Assert.Equal((true, true, 4000, 1500), (policy.OverrideEnabled, policy.AutoShipmentEnabled, policy.OverrideMinOrderRub, policy.OverrideMaxWeightGrams));

        // Resetting clears all four override fields to null. The form falls back to the site's
        // environment values, which the test expects to be a 3000 minimum and free delivery off.
        Ui.Tap("CdekResetButton");
        var shown = Ui.Show();
        Assert.Contains("CdekPolicyStatus: Переопределения сброшены. Действует .env сайта.", shown);
        Assert.Contains("CdekMinOrderEntry: \"3000\"", shown);
        Assert.Contains("CdekFreeSwitch: off", shown);
        policy = Held(d => d.SiteCdekPolicy);
        Assert.Equal((null, null, null, null), (policy.OverrideEnabled, policy.AutoShipmentEnabled, policy.OverrideMinOrderRub, policy.OverrideMaxWeightGrams));
    }

    [Fact]
    public void FreeDeliveryNeedsThresholdsInRange()
    {
        OpenSite("Доставка");
        Ui.Check("CdekFreeSwitch", true);
        // 30001 g is one over the 30 000 g upper bound. The refusal is shown in the status label,
        // and the override stays unset.
        Ui.Set("CdekMaxWeightEntry", "30001");
        Ui.Tap("CdekSaveButton");

        Assert.Contains("Для включения укажите сумму от 1 до 2 000 000 ₽ и вес от 1 до 30 000 г.", Ui.Show());
        Assert.Null(Held(d => d.SiteCdekPolicy.OverrideEnabled));
    }

    [Fact]
    public void AFailedLoadIsNotReportedAsUpdated()
    {
        SignIn();
        // Revokes the admin's "SI" right after sign-in but before the section loads. The load then
        // fails: the banner starts with "!  " and the status says the settings could not be loaded
        // instead of reporting them as updated.
        lock (Store.Gate) Store.Users.Single(u => u.Login == "admin").Rights["SI"] = TabLevel.Hidden;
        Ui.Open("Сайт");
        Ui.Open("Доставка");

        Assert.Equal("!  Недостаточно прав для управления сайтом.", Banner());
        Assert.Contains("CdekPolicyStatus: Не удалось загрузить настройки: Недостаточно прав для управления сайтом.", Ui.Show());
    }

    // ---- Отзывы ----

    [Fact]
    public void ModeratesAReview()
    {
        OpenSite("Отзывы");
        // Picker rows show id, rating and state. Picking review 1 fills its text, and publishing
        // moves it from pending to approved, which the picker row then shows too.
        Ui.Pick("ReviewPicker", "#1 · 5🕯️ · pending");
        Assert.Contains("ReviewText: Лаванда раскрывается мягко", Ui.Show());
        Ui.Tap("Опубликовать");

        Assert.Equal("approved", Held(d => d.SiteReviews.Single(r => r.Id == 1).State));
        Assert.Contains("#1 · 5🕯️ · approved", Ui.Show());
    }

    [Fact]
    public void RepliesToAPublishedReview()
    {
        OpenSite("Отзывы");
        Ui.Pick("ReviewPicker", "#1 · 5🕯️ · pending");
        Ui.Set("ShopReplyEditor", "Спасибо!");
        Ui.Tap("Сохранить ответ магазина");
        // A reply to a review that is still pending is refused with a notice.
        Assert.Contains("NoticeLabel: Сначала опубликуйте отзыв.", Ui.Show());

        Ui.Pick("ReviewPicker", "#2 · 4🕯️ · approved");
        // A one-character reply is below the 2 to 2000 character range and is refused.
        Ui.Set("ShopReplyEditor", "!");
        Ui.Tap("Сохранить ответ магазина");
        Assert.Contains("NoticeLabel: Ответ должен содержать от 2 до 2000 символов.", Ui.Show());

        Ui.Set("ShopReplyEditor", "Спасибо, Олег! Большой флакон уже готовим.");
        Ui.Tap("Сохранить ответ магазина");
        Assert.Equal("Спасибо, Олег! Большой флакон уже готовим.", Held(d => d.SiteReviews.Single(r => r.Id == 2).ShopReply));
        // The accepted reply lands on review 2 only, and review 1 keeps no reply.
        Assert.Null(Held(d => d.SiteReviews.Single(r => r.Id == 1).ShopReply));
    }

    // ---- Промокоды и акции ----

    [Fact]
    public void CreatesAPromotionAndSavesItsChanges()
    {
        OpenSite("Промокоды и акции");
        Ui.Set("PromoTitleEntry", "Зимняя распродажа");
        Ui.Set("PromoPercentEntry", "10");
        Ui.Set("PromoMinimumEntry", "2000");
        // The end date is typed as ДД.ММ.ГГГГ.
        Ui.Set("PromoEndsAtEntry", "31.12.2026");
        Ui.Check("PromoEnabled", true);
        Ui.Tap("SavePromoButton");
        // With no code set, the promotion applies automatically and its picker row reads "авто".
        Assert.Contains("PromoPicker: #1 · Зимняя распродажа · авто", Ui.Show());

        Ui.Set("PromoLimitEntry", "100");
        // The second save with a usage limit updates the same promotion, as `Single()` shows.
        Ui.Tap("SavePromoButton");
        var promo = Held(d => d.SitePromotions.Single());
        Assert.Equal((null, "percent", 10, 2000, 100, true, null), (promo.Code, promo.DiscountKind, promo.Percent, promo.MinimumRub, promo.MaxUses, promo.Active, promo.ProductId));
        // The end date is kept as the last tick of the entered day at UTC+3: midnight +03:00, plus
        // one day, minus one tick.
        Assert.Equal(new DateTimeOffset(2026, 12, 31, 0, 0, 0, TimeSpan.FromHours(3)).AddDays(1).AddTicks(-1), promo.EndsAt);
        Assert.Contains("Зарегистрировано акций: 1", Ui.Show());
    }

    [Fact]
    public void CreatesAProductCodeWithARubleDiscount()
    {
        OpenSite("Промокоды и акции");
        Ui.Set("PromoTitleEntry", "Кедр со скидкой");
        Ui.Set("PromoCodeEntry", "CEDAR300");
        // Choosing the rouble kind stores "fixed" with `FixedRub`. Picking a product ties the code
        // to product 2.
        Ui.Pick("PromoKindPicker", "Сумма в рублях");
        Ui.Set("PromoFixedEntry", "300");
        Ui.Pick("PromoProductPicker", "Диффузор «Кедр» 100 мл · #2");
        Ui.Tap("SavePromoButton");

        var promo = Held(d => d.SitePromotions.Single());
        Assert.Equal(("CEDAR300", "fixed", 300, 2L), (promo.Code, promo.DiscountKind, promo.FixedRub, promo.ProductId));
        Assert.Contains("PromoPicker: #1 · Кедр со скидкой · CEDAR300", Ui.Show());
    }

    [Theory]
    [InlineData("PromoPercentEntry", "0", "Проверьте размер скидки.")]
    [InlineData("PromoStartsAtEntry", "2026-12-01", "Введите дату акции в формате ДД.ММ.ГГГГ.")]
    [InlineData("PromoEndsAtEntry", "01.12.2026", "Дата окончания должна быть после начала акции.")]
    public void APromotionWithAMistakeIsNotSaved(string field, string value, string message)
    {
        // Each case starts from a valid promotion (title, 5 %, start date) and breaks one field: a
        // zero percent, an ISO-format date, or an end date before the start.
        OpenSite("Промокоды и акции");
        Ui.Set("PromoTitleEntry", "Декабрь");
        Ui.Set("PromoPercentEntry", "5");
        Ui.Set("PromoStartsAtEntry", "10.12.2026");
        Ui.Set(field, value);
        Ui.Tap("SavePromoButton");

        Assert.Contains("NoticeLabel: " + message, Ui.Show());
        Assert.Empty(Held(d => d.SitePromotions));
    }

    // ---- Рассылки ----

    [Fact]
    public void PreviewsAndLaunchesACampaignToConsentingCustomers()
    {
        OpenSite("Рассылки");
        Ui.Tap("Новая рассылка");
        Ui.Set("CampaignSubjectEntry", "Зимние ароматы");
        Ui.Set("CampaignHeadlineEntry", "Тепло дома");
        Ui.Set("CampaignBodyEntry", "Новая коллекция уже на сайте.");
        Ui.Pick("CampaignAccentPicker", "Золотая");
        // A new campaign is saved as a draft. The accent's display name "Золотая" is stored as
        // "gold".
        Ui.Tap("SaveCampaignButton");
        Assert.Equal(("draft", "gold"), Held(d => (d.SiteCampaigns.Single().Status, d.SiteCampaigns.Single().Accent)));

        Ui.Tap("PreviewCampaignButton");
        // The preview's HTML is read from the page's WebView field. It holds the headline as `h1`
        // and the body as a paragraph.
        var html = ((HtmlWebViewSource)PageField<WebView>("CampaignPreviewWebView")!.Source).Html;
        Assert.Contains("<h1>Тепло дома</h1>", html);
        Assert.Contains("<p>Новая коллекция уже на сайте.</p>", html);

        Ui.Tap("LaunchCampaignButton");
        // Launching needs confirmation. It queues one recipient per eligible customer.
        Ui.Answer("Запустить");
        // Customers 1 and 4 have a verified e-mail and a marketing consent.
        Assert.Contains("CampaignStatusLabel: Поставлено в очередь: 2 адресатов · принято SMTP: 0, ожидают: 2, пропущены/ошибки: 0", Ui.Show());
        var campaign = Held(d => d.SiteCampaigns.Single());
        Assert.Equal(("queued", 2, 2), (campaign.Status, campaign.RecipientCount, campaign.Pending));
    }

    [Fact]
    public void CancelsAQueuedCampaign()
    {
        // Seeds a queued campaign with two pending recipients.
        Seed(d => d.SiteCampaigns.Add(new MailCampaign { Id = 3, Subject = "Новинки", Status = "queued", RecipientCount = 2, Pending = 2 }));
        OpenSite("Рассылки");
        Ui.Pick("CampaignPicker", "#3 · Новинки · queued");
        Ui.Tap("CancelCampaignButton");
        Ui.Answer("Отменить");

        // Cancelling moves both pending recipients into the skipped/errors count: pending 0,
        // skipped 2.
        Assert.Contains("CampaignStatusLabel: Рассылка отменена · принято SMTP: 0, ожидают: 0, пропущены/ошибки: 2", Ui.Show());
        Assert.Equal("cancelled", Held(d => d.SiteCampaigns.Single().Status));
    }

    [Fact]
    public void ACampaignNeedsASubject()
    {
        OpenSite("Рассылки");
        Ui.Tap("Новая рассылка");
        // "Hi" has 2 characters, one short of the 3 to 150 the server accepts. The server's 400
        // text is shown in the notice, and nothing is stored.
        Ui.Set("CampaignSubjectEntry", "Hi");
        Ui.Tap("SaveCampaignButton");

        Assert.Contains("NoticeLabel: Сервер 400: Тема письма должна содержать от 3 до 150 символов.", Ui.Show());
        Assert.Empty(Held(d => d.SiteCampaigns));
    }

    // ---- Сопутствующие товары, подарочные подборки ----

    [Fact]
    public void SavesTheRelatedProducts()
    {
        // Product 2 starts with product 1 as its only related product, which the picker shows once
        // product 2 is chosen.
        Seed(d => d.SiteRelations[2] = [1]);
        OpenSite("Сопутствующие товары");
        Ui.Pick("RelationMainPicker", "Диффузор «Кедр» 100 мл · #2");
        Assert.Contains("RelationNames: Свеча «Лаванда» 200 мл · #1", Ui.Show());

        Ui.Pick("RelationMainPicker", "Свеча «Лаванда» 200 мл · #1");
        Ui.Pick("RelationPickRelated", "Диффузор «Кедр» 100 мл · #2");
        Ui.Tap("Добавить");
        Ui.Tap("Сохранить рекомендации");
        // Saving stores product 1's list as [2] and leaves product 2's own list alone.
        Assert.Equal([2L], Held(d => d.SiteRelations[1]));

        // A product whose relations failed to load gets no other product's list saved under it.
        lock (Store.Gate) Store.Users.Single(u => u.Login == "admin").Rights["SI"] = TabLevel.Hidden;
        // With the right revoked, loading product 2's relations fails while the list on screen
        // still holds product 1's entries. The right is restored before the save, so the save
        // itself would go through.
        Ui.Pick("RelationMainPicker", "Диффузор «Кедр» 100 мл · #2");
        lock (Store.Gate) Store.Users.Single(u => u.Login == "admin").Rights["SI"] = TabLevel.Edit;
        Ui.Tap("Сохранить рекомендации");
        // Product 2 keeps [1], so the failed load stopped product 1's list from being written
        // under product 2.
        Assert.Equal([1L], Held(d => d.SiteRelations[2]));
    }

    [Fact]
    public void CreatesAGiftSetAndSavesItsChanges()
    {
        OpenSite("Подарочные подборки");
        Ui.Set("SetTitle", "К Новому году");
        Ui.Set("SetDescription", "Свеча и диффузор в коробке");
        // Adds both products in order. The stored set keeps that order: [1, 2].
        foreach (var product in new[] { "Свеча «Лаванда» 200 мл · #1", "Диффузор «Кедр» 100 мл · #2" })
        {
            Ui.Pick("SetProductPicker", product);
            Ui.Tap("Добавить товар");
        }
        Ui.Check("SetEnabled", true);
        Ui.Tap("SaveSetButton");
        Ui.Set("SetTitle", "Новогодний набор");
        // The rename is saved onto the same set, which `Single()` below confirms.
        Ui.Tap("SaveSetButton");

        var set = Held(d => d.SiteGiftSets.Single());
        Assert.Equal(("Новогодний набор", true), (set.Title, set.Active));
        Assert.Equal([1L, 2L], set.ProductIds);
        Assert.Contains("SetPicker: #1 · Новогодний набор", Ui.Show());
    }

    // ---- Аналитика ----

    [Fact]
    public void ShowsTheSiteFiguresOfThePeriod()
    {
        OpenSite("Аналитика");

        var shown = Ui.Show();
        // The default period shows 3 150 ₽ paid and an average of 1 575 ₽. The attribution line
        // splits the paid total as 1 980 + 1 170 = 3 150.
        Assert.Contains($"PaidRubValue: 3{Nbsp}150 ₽", shown);
        Assert.Contains($"AverageRubValue: 1{Nbsp}575 ₽", shown);
        Assert.Contains("CancelledOrdersHint: Отменено: 1", shown);
        Assert.Contains("DiscountsHint: Скидки: 0 ₽; баллы: 300", shown);
        Assert.Contains("SessionsValue: 4", shown);
        Assert.Contains("ConversionValue: 50,0%", shown);
        Assert.Contains($"AttributionHint: Выручка с атрибуцией: 1{Nbsp}980 ₽ · без атрибуции: 1{Nbsp}170 ₽. Повторных клиентов: 1.", shown);
        Assert.Contains($"Label: 2 шт. · 1{Nbsp}980 ₽", shown);

        // A 7-day period shows 1 170 ₽ paid and a 90-day period 5 130 ₽. The longer period also
        // lists the "winter-candles" row.
        Ui.Pick("PeriodPicker", "7 дней");
        Assert.Contains($"PaidRubValue: 1{Nbsp}170 ₽", Ui.Show());
        Ui.Pick("PeriodPicker", "90 дней");
        shown = Ui.Show();
        Assert.Contains($"PaidRubValue: 5{Nbsp}130 ₽", shown);
        Assert.Contains("Label: winter-candles", shown);
    }

    // ---- B2B-заявки ----

    [Fact]
    public void TakesALeadIntoWorkAndRejectsAnother()
    {
        SignIn();
        // The B2B leads page is a top-level menu entry and is not reached through "Сайт".
        Ui.Open("B2B-заявки");
        Ui.Pick("LeadPicker", "#1 · ООО «Тёплый дом» · Новая");
        Ui.Set("ContactNote", "Позвонить в понедельник");
        // Taking lead 1 into work stores the contact note and assigns the signed-in admin.
        Ui.Tap("Перевести в работу");
        Assert.Contains("AssignedTo: Ответственный: Администратор", Ui.Show());
        Ui.Pick("LeadPicker", "#2 · Отель «Северная гавань» · Новая");
        // Rejecting lead 2 also records the admin as the assignee.
        Ui.Tap("Отказ");

        var leads = Held(d => d.B2BLeads.OrderBy(l => l.Id).Select(l => (l.Status, l.AssignedName)).ToList());
        Assert.Equal([("in_progress", "Администратор"), ("rejected", "Администратор")], leads);
        Assert.Equal("Позвонить в понедельник", Held(d => d.B2BLeads.Single(l => l.Id == 1).ContactNote));
        Ui.Pick("StatusFilter", "В работе");
        // Filtering on "В работе" leaves only lead 1 in the picker, with nothing selected.
        Assert.Contains("LeadPicker: — {#1 · ООО «Тёплый дом» · В работе}", Ui.Show());
    }

    [Theory]
    [InlineData("Черновик поставки →", "supply", typeof(AddZakazPage))]
    [InlineData("Черновик производства →", "manufacturing", typeof(ManufacturingOrderPage))]
    public void ALeadOpensItsDraftInTheEditor(string button, string kind, Type editor)
    {
        SignIn();
        Ui.Open("B2B-заявки");
        Ui.Pick("LeadPicker", "#1 · ООО «Тёплый дом» · Новая");
        // Creating a draft opens the matching editor. The editor may show several notices on the
        // way, so the loop acknowledges them until none is left.
        Ui.Tap(button);
        while (Ui.Dialog is not null) Ui.Answer("ОК");

        Assert.IsType(editor, Ui.CurrentPage);
        var draft = Held(d => d.B2BDrafts.Single());
        Assert.Equal((1L, kind), (draft.LeadId, draft.Kind));
        // The editor holds the draft id in its `_b2bDraftId` field. That is how its later save
        // finds the draft to link.
        Assert.Equal(draft.Id, PageField<long?>("_b2bDraftId"));
    }

    [Theory]
    [InlineData("supply", "Поставка", "поставка")]
    [InlineData("manufacturing", "Контрактное производство", "контрактное производство")]
    public void SavingTheDraftsOrderLinksItAndTheLeadIsProcessed(string kind, string contractType, string shownKind)
    {
        Seed(d =>
        {
            // Seeds draft 4 for lead 1, with a counterparty and an active contract whose type
            // matches the draft kind, so the editor has a contract to use.
            d.B2BDrafts.Add(new B2BDraft { Id = 4, LeadId = 1, Kind = kind });
            d.Counterparties.Add(new Counterparty { Id = 1, Name = "ООО «Тёплый дом»" });
            d.Contracts.Add(new Contract { Id = 1, CounterpartyId = 1, Number = "Д-9", Type = contractType, Status = "Действует" });
        });
        SignIn();
        Ui.Open("B2B-заявки");
        Ui.Pick("LeadPicker", "#1 · ООО «Тёплый дом» · Новая");
        Assert.Contains($"DraftInfo: Черновик ожидает сохранения в редакторе #4 ({shownKind}).", Ui.Show());
        Ui.Tap("OpenDraftButton");
        while (Ui.Dialog is not null) Ui.Answer("ОК");
        if (kind == "supply") Assert.Contains("B2B-заявка (черновик #4).", Ui.Show());
        // The counterparty is picked with the string "0".
        Ui.Pick("CounterpartyPicker", "0");
        if (kind == "supply")
        {
            Ui.Pick("WarehousePicker", "Основной склад");
            Ui.Set("ProductSearchEntry", "DF-CED");
            // A supply order needs a warehouse and a product line. The search by article code
            // leads to the first result's add button.
            Ui.Tap("ProductResultsLayout#0/Добавить");
        }
        else
        {
            // A manufacturing order needs one product and one material, each picked in its own
            // section.
            Ui.Tap("ProductsSectionButton");
            Ui.Pick("VerticalStackLayout#0/Выберите товар", "0");
            Ui.Tap("MaterialsSectionButton");
            Ui.Pick("VerticalStackLayout#0/Выберите материал", "0");
        }
        Ui.Tap("SaveButton");
        while (Ui.Dialog is not null) Ui.Answer("ОК");

        var draft = Held(d => d.B2BDrafts.Single());
        // The draft is linked to the last supply order or the last manufacturing order in the
        // store, whichever matches its kind. The lead is marked "processed".
        Assert.Equal(Held(d => kind == "supply" ? d.Orders[^1].Id : d.ManufacturingOrders[^1].Id), kind == "supply" ? draft.LinkedOrderId : draft.LinkedManufacturingId);
        Assert.Equal("processed", Held(d => d.B2BLeads.Single(l => l.Id == 1).Status));
        Ui.Back();
        Assert.IsType<SiteB2BLeadsPage>(Ui.CurrentPage);
        Ui.Pick("LeadPicker", "#1 · ООО «Тёплый дом» · Обработана");
        Assert.Contains($"DraftInfo: Черновик передан в раздел заказов #4 ({shownKind}).", Ui.Show());
        // Once the draft is handed over, the leads page describes it as passed on to orders and no
        // longer offers the open button.
        Assert.DoesNotContain("OpenDraftButton", Ui.Show());
    }
}
