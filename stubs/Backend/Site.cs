// Part of the backend stand-in: the website's administration (site/admin/*, site/products, site/media) and its
// growth sections (site-growth-admin/*): journal articles and their images, scent-quiz profiles and options,
// editorial blocks and worlds, the CDEK free-delivery policy, reviews, promotions, gift sets, related products,
// mailings, analytics computed from site orders and visitor sessions, and B2B leads with their order drafts.
// What the public site itself gathers (reviews, customers with their consents, visits, site orders, B2B leads)
// comes from seed.json.
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace BrireLor.Backend;

public sealed partial class Store
{
    /// <summary>The https address that site/media is served on (set at start).</summary>
    public string MediaAddress { get; set; } = "";

    public sealed partial class SharedData
    {
        /// <summary>Uploaded site images, served at site/media/{fileName}.</summary>
        public List<SiteImage> SiteMedia { get; set; } = [];
    }

    public sealed partial class Data
    {
        public List<SiteArticle> SiteArticles { get; set; } = [];
        public List<ScentProfile> SiteScentProfiles { get; set; } = [];
        public List<ScentOption> SiteScentOptions { get; set; } = [];
        public List<SiteSection> SiteSections { get; set; } = [];
        public SiteCdekPolicy SiteCdekPolicy { get; set; } = new();
        public List<SitePromotion> SitePromotions { get; set; } = [];
        public List<GiftSet> SiteGiftSets { get; set; } = [];
        /// <summary>Related products per product id, in the saved order.</summary>
        public Dictionary<long, List<long>> SiteRelations { get; set; } = [];
        public List<SiteReview> SiteReviews { get; set; } = [];
        public List<MailCampaign> SiteCampaigns { get; set; } = [];
        public List<SiteVisit> SiteVisits { get; set; } = [];
        public List<B2BLead> B2BLeads { get; set; } = [];
        public List<B2BDraft> B2BDrafts { get; set; } = [];
    }

    private sealed record SiteStateBody(string? State);
    private sealed record SiteReplyBody(string? Reply);
    private sealed record SitePromotionBody(long Id, string? Title, string? Code, int Percent, string? DiscountKind, int FixedRub,
        int MinimumRub, int? MaxUses, bool Active, long? ProductId, DateTimeOffset? StartsAt, DateTimeOffset? EndsAt);
    private sealed record SiteGiftSetBody(long Id, string? Title, string? Description, List<long>? ProductIds, bool Active, int SortOrder);
    private sealed record SiteCampaignBody(long Id, string? Subject, string? Body, string? Eyebrow, string? Headline, string? ImageUrl,
        string? ButtonTitle, string? ButtonUrl, string? Accent);
    private sealed record SiteLeadStatusBody(string? Status, string? ContactNote);
    private sealed record SiteQualifyBody(string? Kind, string? ContactNote);
    private sealed record SiteLinkBody(long OrderId);

    /// <summary>The catalog products the site shows: in the catalog and active.</summary>
    public static IEnumerable<Product> PublishedProducts(Data data) => data.Products.Where(p => p.ShowCatalog && p.Status == "active");

    private IResult SiteRead(HttpContext http, Func<Data, IResult> work) => Run(http, "SI", TabLevel.Read, null, (data, _) => work(data));
    private IResult SiteEdit(HttpContext http, Func<Data, Session, IResult> work) => Run(http, "SI", TabLevel.Edit, null, work);
    private static IResult SiteOk(object value) => Results.Json(value, Json);
    /// <summary>A refusal the site pages show as it is ("API 409: …", "Сервер 409: …"): plain text.</summary>
    private static IResult SiteRefuse(int status, string message) => Results.Text(message, "text/plain; charset=utf-8", statusCode: status);

    public void MapSite(WebApplication app)
    {
        MapSiteAdmin(app);
        MapSiteGrowth(app);
    }

    private void MapSiteAdmin(WebApplication app)
    {
        app.MapGet("site/products", (HttpContext http) => SiteRead(http, d => SiteOk(PublishedProducts(d).Select(p => new { id = p.Id, name = p.Name }))));

        app.MapGet("site/admin/articles", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteArticles.OrderByDescending(a => a.Id))));
        app.MapPost("site/admin/articles", (HttpContext http, SiteArticle body) => SiteEdit(http, (d, _) => SaveArticle(d, body, null)));
        app.MapPut("site/admin/articles/{id:long}", (HttpContext http, long id, SiteArticle body) => SiteEdit(http, (d, _) => SaveArticle(d, body, id)));
        app.MapDelete("site/admin/articles/{id:long}", (HttpContext http, long id) => SiteEdit(http, (d, _) =>
            d.SiteArticles.RemoveAll(a => a.Id == id) > 0 ? Results.NoContent() : SiteRefuse(404, "Статья не найдена.")));
        app.MapPost("site/admin/articles/image", async (HttpContext http) =>
        {
            var file = http.Request.HasFormContentType ? (await http.Request.ReadFormAsync()).Files["file"] : null;
            using var bytes = new MemoryStream();
            if (file is not null) await file.CopyToAsync(bytes);
            return SiteEdit(http, (_, _) =>
            {
                var extension = file?.ContentType switch { "image/jpeg" => ".jpg", "image/png" => ".png", "image/webp" => ".webp", _ => null };
                if (extension is null || bytes.Length == 0) return SiteRefuse(400, "Нужно изображение JPG, PNG или WEBP.");
                var name = Guid.NewGuid().ToString("N") + extension;
                Shared.SiteMedia.Add(new SiteImage(name, file!.ContentType, bytes.ToArray()));
                return SiteOk(new { url = MediaAddress + name, fileName = name });
            });
        });
        app.MapGet("site/media/{name}", (string name) =>
        {
            lock (Gate)
            {
                var image = Shared.SiteMedia.Find(m => m.FileName == name);
                return image is null ? Results.NotFound() : Results.File(image.Bytes, image.ContentType);
            }
        });

        app.MapGet("site/admin/quiz/profiles", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteScentProfiles)));
        app.MapPut("site/admin/quiz/profiles/{productId:long}", (HttpContext http, long productId, ScentProfile body) => SiteEdit(http, (d, _) =>
        {
            if (!PublishedProducts(d).Any(p => p.Id == productId)) return SiteRefuse(404, "Товар не опубликован на сайте.");
            body.ProductId = productId;
            d.SiteScentProfiles.RemoveAll(p => p.ProductId == productId);
            d.SiteScentProfiles.Add(body);
            return SiteOk(body);
        }));
        app.MapDelete("site/admin/quiz/profiles/{productId:long}", (HttpContext http, long productId) => SiteEdit(http, (d, _) =>
            d.SiteScentProfiles.RemoveAll(p => p.ProductId == productId) > 0 ? Results.NoContent() : SiteRefuse(404, "Профиль не найден.")));
        app.MapGet("site/admin/quiz/options", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteScentOptions.OrderBy(o => o.Kind).ThenBy(o => o.SortOrder))));
        app.MapPut("site/admin/quiz/options/{kind}/{code}", (HttpContext http, string kind, string code, ScentOption body) => SiteEdit(http, (d, _) =>
        {
            if (kind is not ("family" or "scene" or "mood")) return SiteRefuse(400, "Вид варианта: family, scene или mood.");
            if (string.IsNullOrWhiteSpace(body.Title)) return SiteRefuse(400, "Укажите название варианта.");
            (body.Kind, body.Code) = (kind, code);
            d.SiteScentOptions.RemoveAll(o => o.Kind == kind && o.Code == code);
            d.SiteScentOptions.Add(body);
            return SiteOk(body);
        }));

        app.MapGet("site/admin/content", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteSections.OrderBy(s => s.SortOrder))));
        app.MapPut("site/admin/content/{key}", (HttpContext http, string key, SiteSection body) => SiteEdit(http, (d, _) =>
        {
            body.Key = key;
            d.SiteSections.RemoveAll(s => s.Key == key);
            d.SiteSections.Add(body);
            return SiteOk(body);
        }));
        // Deleting restores the site's own default, so a block that was never customized is already deleted.
        app.MapDelete("site/admin/content/{key}", (HttpContext http, string key) => SiteEdit(http, (d, _) =>
        {
            d.SiteSections.RemoveAll(s => s.Key == key);
            return Results.NoContent();
        }));

        app.MapGet("site/admin/cdek/policy", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteCdekPolicy)));
        app.MapPut("site/admin/cdek/policy", (HttpContext http, SiteCdekPolicy body) => SiteEdit(http, (d, _) => SiteOk(d.SiteCdekPolicy = body)));
    }

    private static IResult SaveArticle(Data d, SiteArticle body, long? id)
    {
        body.Slug = body.Slug.Trim().ToLowerInvariant();
        if (body.Title.Trim().Length == 0 || body.Slug.Length == 0 || body.Body.Trim().Length == 0)
            return SiteRefuse(400, "Нужны название, адрес и текст статьи.");
        var stored = d.SiteArticles.Find(a => a.Id == id);
        if (id is not null && stored is null) return SiteRefuse(404, "Статья не найдена.");
        if (d.SiteArticles.Any(a => a.Slug == body.Slug && a.Id != id)) return SiteRefuse(409, $"Адрес «{body.Slug}» уже занят другой статьёй.");
        body.Id = id ?? NextId(d.SiteArticles, a => a.Id);
        // Published at once: keeps the date of an article already out, else now.
        if (body.IsPublished) body.PublishedAt = body.PublishedAt?.ToUniversalTime() ?? (stored?.IsPublished == true ? stored.PublishedAt : null) ?? DateTime.UtcNow;
        if (stored is not null) d.SiteArticles.Remove(stored);
        d.SiteArticles.Add(body);
        return SiteOk(body);
    }

    private void MapSiteGrowth(WebApplication app)
    {
        const string root = "site-growth-admin/";
        app.MapGet(root + "published-products", (HttpContext http) => SiteRead(http, d => SiteOk(PublishedProducts(d).Select(p => new { id = p.Id, name = p.Name }))));

        app.MapGet(root + "reviews", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteReviews.OrderByDescending(r => r.Id).Select(r => new
        {
            id = r.Id, productid = r.ProductId, author = r.AuthorName, rating = r.Rating, state = r.State, body = r.Body, photos = r.Photos, shopreply = r.ShopReply
        }))));
        app.MapPost(root + "reviews/{id:long}/moderate", (HttpContext http, long id, SiteStateBody body) => SiteEdit(http, (d, _) =>
        {
            var review = d.SiteReviews.Find(r => r.Id == id);
            if (review is null) return SiteRefuse(404, "Отзыв не найден.");
            if (body.State is not ("approved" or "rejected")) return SiteRefuse(400, "Состояние отзыва: approved или rejected.");
            review.State = body.State;
            return SiteOk(new { });
        }));
        app.MapPut(root + "reviews/{id:long}/reply", (HttpContext http, long id, SiteReplyBody body) => SiteEdit(http, (d, _) =>
        {
            var review = d.SiteReviews.Find(r => r.Id == id);
            var reply = body.Reply?.Trim() ?? "";
            if (review is null) return SiteRefuse(404, "Отзыв не найден.");
            if (review.State != "approved") return SiteRefuse(409, "Ответить можно только на опубликованный отзыв.");
            if (reply.Length is < 2 or > 2000) return SiteRefuse(400, "Ответ должен содержать от 2 до 2000 символов.");
            review.ShopReply = reply;
            return SiteOk(new { });
        }));

        app.MapGet(root + "promotions", (HttpContext http) => SiteRead(http, d => SiteOk(d.SitePromotions.Select(p => new
        {
            id = p.Id, title = p.Title, code = p.Code, percent = p.Percent, discountkind = p.DiscountKind, fixedrub = p.FixedRub,
            minimumrub = p.MinimumRub, maxuses = p.MaxUses, active = p.Active, productid = p.ProductId, startsat = p.StartsAt, endsat = p.EndsAt
        }))));
        app.MapPost(root + "promotions", (HttpContext http, SitePromotionBody b) => SiteEdit(http, (d, _) =>
        {
            var kind = b.DiscountKind == "fixed" ? "fixed" : "percent";
            if (string.IsNullOrWhiteSpace(b.Title)) return SiteRefuse(400, "Укажите название акции.");
            if (kind == "percent" ? b.Percent is < 1 or > 100 : b.FixedRub < 1) return SiteRefuse(400, "Проверьте размер скидки.");
            var promo = b.Id == 0 ? new SitePromotion { Id = NextId(d.SitePromotions, p => p.Id) } : d.SitePromotions.Find(p => p.Id == b.Id);
            if (promo is null) return SiteRefuse(404, "Акция не найдена.");
            if (b.Id == 0) d.SitePromotions.Add(promo);
            (promo.Title, promo.Code, promo.DiscountKind, promo.Percent, promo.FixedRub) =
                (b.Title.Trim(), string.IsNullOrWhiteSpace(b.Code) ? null : b.Code.Trim(), kind, b.Percent, b.FixedRub);
            (promo.MinimumRub, promo.MaxUses, promo.Active, promo.ProductId, promo.StartsAt, promo.EndsAt) =
                (b.MinimumRub, b.MaxUses, b.Active, b.ProductId, b.StartsAt, b.EndsAt);
            return SiteOk(new { id = promo.Id });
        }));

        app.MapGet(root + "sets", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteGiftSets.OrderBy(s => s.SortOrder).ThenBy(s => s.Id).Select(s => new
        {
            id = s.Id, title = s.Title, description = s.Description, productids = s.ProductIds, active = s.Active, sortorder = s.SortOrder
        }))));
        app.MapPost(root + "sets", (HttpContext http, SiteGiftSetBody b) => SiteEdit(http, (d, _) =>
        {
            if (string.IsNullOrWhiteSpace(b.Title)) return SiteRefuse(400, "Укажите название подборки.");
            var set = b.Id == 0 ? new GiftSet { Id = NextId(d.SiteGiftSets, s => s.Id) } : d.SiteGiftSets.Find(s => s.Id == b.Id);
            if (set is null) return SiteRefuse(404, "Подборка не найдена.");
            if (b.Id == 0) d.SiteGiftSets.Add(set);
            (set.Title, set.Description, set.ProductIds, set.Active, set.SortOrder) =
                (b.Title.Trim(), b.Description?.Trim() ?? "", b.ProductIds?.Distinct().ToList() ?? [], b.Active, b.SortOrder);
            return SiteOk(new { id = set.Id });
        }));

        app.MapGet(root + "relations/{productId:long}", (HttpContext http, long productId) => SiteRead(http, d =>
            SiteOk(d.SiteRelations.GetValueOrDefault(productId, []).Select(id => new { relatedproductid = id }))));
        app.MapPut(root + "relations/{productId:long}", (HttpContext http, long productId, [FromBody] List<long> ids) => SiteEdit(http, (d, _) =>
        {
            if (!PublishedProducts(d).Any(p => p.Id == productId)) return SiteRefuse(404, "Товар не опубликован на сайте.");
            d.SiteRelations[productId] = ids.Where(id => id != productId).Distinct().ToList();
            return SiteOk(new { });
        }));

        MapCampaigns(app, root);
        app.MapGet(root + "analytics", (HttpContext http, int? days) => SiteRead(http, d => SiteOk(Analytics(d, days ?? 30))));
        MapB2B(app, root);
    }

    private void MapCampaigns(WebApplication app, string root)
    {
        app.MapGet(root + "campaigns", (HttpContext http) => SiteRead(http, d => SiteOk(d.SiteCampaigns.OrderByDescending(c => c.Id).Select(c => new
        {
            id = c.Id, subject = c.Subject, status = c.Status, recipientcount = c.RecipientCount, body = c.Body, eyebrow = c.Eyebrow,
            headline = c.Headline, imageurl = c.ImageUrl, buttontitle = c.ButtonTitle, buttonurl = c.ButtonUrl, accent = c.Accent
        }))));
        app.MapPost(root + "campaigns", (HttpContext http, SiteCampaignBody b) => SiteEdit(http, (d, _) =>
        {
            var subject = b.Subject?.Trim() ?? "";
            if (subject.Length is < 3 or > 150) return SiteRefuse(400, "Тема письма должна содержать от 3 до 150 символов.");
            var campaign = b.Id == 0 ? new MailCampaign { Id = NextId(d.SiteCampaigns, c => c.Id) } : d.SiteCampaigns.Find(c => c.Id == b.Id);
            if (campaign is null) return SiteRefuse(404, "Рассылка не найдена.");
            if (campaign.Status != "draft") return SiteRefuse(409, "Изменять можно только черновик рассылки.");
            if (b.Id == 0) d.SiteCampaigns.Add(campaign);
            (campaign.Subject, campaign.Body, campaign.Eyebrow, campaign.Headline) = (subject, b.Body ?? "", b.Eyebrow ?? "", b.Headline ?? "");
            (campaign.ImageUrl, campaign.ButtonTitle, campaign.ButtonUrl) = (b.ImageUrl ?? "", b.ButtonTitle ?? "", b.ButtonUrl ?? "");
            campaign.Accent = b.Accent is "coral" or "gold" ? b.Accent : "pine";
            return SiteOk(new { id = campaign.Id });
        }));
        app.MapGet(root + "campaigns/{id:long}/stats", (HttpContext http, long id) => SiteRead(http, d =>
            d.SiteCampaigns.Find(c => c.Id == id) is { } c
                ? SiteOk(new { deliveredToSmtp = c.Delivered, pending = c.Pending, skippedOrFailed = c.Skipped })
                : SiteRefuse(404, "Рассылка не найдена.")));
        app.MapGet(root + "campaigns/{id:long}/preview", (HttpContext http, long id) => SiteRead(http, d =>
            d.SiteCampaigns.Find(c => c.Id == id) is { } c ? SiteOk(new { html = CampaignHtml(c) }) : SiteRefuse(404, "Рассылка не найдена.")));
        app.MapPost(root + "campaigns/{id:long}/launch", (HttpContext http, long id) => SiteEdit(http, (d, _) =>
        {
            var campaign = d.SiteCampaigns.Find(c => c.Id == id);
            if (campaign is null) return SiteRefuse(404, "Рассылка не найдена.");
            if (campaign.Status != "draft") return SiteRefuse(409, "Рассылка уже запущена или отменена.");
            var recipients = d.SiteCustomers.Count(c => c.EmailVerified && c.MarketingConsent && !string.IsNullOrWhiteSpace(c.Email));
            (campaign.Status, campaign.RecipientCount, campaign.Pending) = ("queued", recipients, recipients);
            return SiteOk(new { queued = recipients });
        }));
        app.MapPost(root + "campaigns/{id:long}/cancel", (HttpContext http, long id) => SiteEdit(http, (d, _) =>
        {
            var campaign = d.SiteCampaigns.Find(c => c.Id == id);
            if (campaign is null) return SiteRefuse(404, "Рассылка не найдена.");
            if (campaign.Status is not ("draft" or "queued")) return SiteRefuse(409, "Рассылка уже завершена или отменена.");
            (campaign.Status, campaign.Skipped, campaign.Pending) = ("cancelled", campaign.Skipped + campaign.Pending, 0);
            return SiteOk(new { });
        }));
    }

    /// <summary>The e-mail as the recipients get it: header, headline, image, text and button in the campaign's accent.</summary>
    private static string CampaignHtml(MailCampaign c)
    {
        static string E(string text) => WebUtility.HtmlEncode(text);
        var accent = c.Accent switch { "coral" => "#D9735E", "gold" => "#C9A24B", _ => "#52675B" };
        var paragraphs = string.Concat(c.Body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(p => $"<p>{E(p)}</p>"));
        return $"<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{E(c.Subject)}</title></head>"
            + $"<body style=\"margin:0;background:#F7F3EA;font-family:Georgia,serif;color:#3D302B\"><div style=\"max-width:600px;margin:0 auto;background:#fff\">"
            + $"<div style=\"background:{accent};color:#fff;padding:18px 24px;letter-spacing:2px\">{E(c.Eyebrow)}</div>"
            + $"<div style=\"padding:24px\"><h1>{E(c.Headline)}</h1>"
            + (c.ImageUrl.StartsWith("https://", StringComparison.Ordinal) ? $"<img src=\"{E(c.ImageUrl)}\" alt=\"\" style=\"max-width:100%\">" : "")
            + paragraphs
            + (c.ButtonTitle.Length > 0 && c.ButtonUrl.Length > 0
                ? $"<p><a href=\"{E(c.ButtonUrl)}\" style=\"background:{accent};color:#fff;padding:12px 22px;text-decoration:none\">{E(c.ButtonTitle)}</a></p>" : "")
            + "</div></div></body></html>";
    }

    /// <summary>
    /// Site figures of the last `days` days: site orders (source «Сайт») by payment date, else creation date, and the
    /// visitor sessions that allowed analytics. Money is whole rubles.
    /// </summary>
    private static object Analytics(Data d, int days)
    {
        var from = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days, 1, 3660));
        var site = d.Orders.Where(o => o.OrderSource == "Сайт").ToList();
        var orders = site.Where(o => (o.PaidAt ?? o.CreatedAt) >= from).ToList();
        var paid = orders.Where(o => o.PaidAmount > 0 && o.Status != "Отменён").ToList();
        var visits = d.SiteVisits.Where(v => v.StartedAt >= from).ToList();
        var visitOf = visits.Where(v => v.OrderId is not null).GroupBy(v => v.OrderId!.Value).ToDictionary(g => g.Key, g => g.First());
        SiteVisit? Source(Order o) => visitOf.GetValueOrDefault(o.Id) is { Source: { Length: > 0 } } v ? v : null;
        static int Gross(Order o) => o.Lines.Sum(l => l.Quantity * l.UnitPrice);
        string Customer(Order o) => (o.Email ?? o.Phone ?? o.ClientName).Trim().ToLowerInvariant();
        var paidRub = paid.Sum(o => o.PaidAmount);
        var tracked = paid.Where(o => Source(o) is not null).ToList();
        return new
        {
            overview = new
            {
                sessions = visits.Count,
                paidOrders = paid.Count,
                sessionsWithProductViews = visits.Count(v => v.ViewedProduct),
                sessionsWithCart = visits.Count(v => v.AddedToCart),
                sessionsWithCheckout = visits.Count(v => v.Checkout),
                sessionsWithOrders = visits.Count(v => v.OrderId is not null),
                paidRub,
                netReceivedRub = paidRub - paid.Sum(o => o.RefundedAmount),
                refundedRub = paid.Sum(o => o.RefundedAmount),
                undatedPaidRub = paid.Where(o => o.PaidAt is null).Sum(o => o.PaidAmount),
                cancelledOrders = orders.Count(o => o.Status == "Отменён"),
                discountRub = paid.Sum(o => (int)Math.Round(Gross(o) * o.DiscountPercent / 100m)),
                bonusRub = paid.Sum(o => o.BonusPoints),
                trackedPaidRub = tracked.Sum(o => o.PaidAmount),
                unattributedPaidRub = paidRub - tracked.Sum(o => o.PaidAmount),
                returningCustomers = paid.Where(o => site.Any(e => e != o && e.PaidAmount > 0 && e.CreatedAt < o.CreatedAt && Customer(e) == Customer(o)))
                    .Select(Customer).Distinct().Count(),
                avgPaidOrderRub = paid.Count == 0 ? 0m : Math.Round((decimal)paidRub / paid.Count, 2),
                sessionToOrderPercent = visits.Count == 0 ? 0m : Math.Round(visits.Count(v => v.OrderId is not null) * 100m / visits.Count, 1)
            },
            attributedSources = tracked.GroupBy(o => (Source(o)!.Source, Source(o)!.Medium ?? "(none)"))
                .Select(g => new { source = g.Key.Item1, medium = g.Key.Item2, paidOrders = g.Count(), paidRub = g.Sum(o => o.PaidAmount) })
                .OrderByDescending(x => x.paidRub),
            sources = visits.GroupBy(v => (v.Source ?? "(direct)", v.Medium ?? "(none)"))
                .Select(g => new { source = g.Key.Item1, medium = g.Key.Item2, sessions = g.Count() }).OrderByDescending(x => x.sessions),
            attributedCampaigns = tracked.Where(o => Source(o)!.Campaign is { Length: > 0 }).GroupBy(o => Source(o)!.Campaign!)
                .Select(g => new { campaign = g.Key, paidOrders = g.Count(), paidRub = g.Sum(o => o.PaidAmount) }).OrderByDescending(x => x.paidRub),
            products = paid.SelectMany(o => o.Lines).GroupBy(l => l.ProductName)
                .Select(g => new { name = g.Key, units = g.Sum(l => l.Quantity), grossBeforeOrderDiscountRub = g.Sum(l => l.Quantity * l.UnitPrice) })
                .OrderByDescending(x => x.grossBeforeOrderDiscountRub),
            daily = paid.GroupBy(o => (o.PaidAt ?? o.CreatedAt).ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd")).OrderBy(g => g.Key)
                .Select(g => new { day = g.Key, orders = g.Count(), paidRub = g.Sum(o => o.PaidAmount) })
        };
    }

    private void MapB2B(WebApplication app, string root)
    {
        app.MapGet(root + "b2b", (HttpContext http) => SiteRead(http, d => SiteOk(d.B2BLeads.OrderByDescending(l => l.Id).Select(l => new
        {
            id = l.Id, company = l.Company, contactname = l.ContactName, email = l.Email, phone = l.Phone, message = l.Message,
            status = l.Status, assigned_name = l.AssignedName, contact_note = l.ContactNote,
            draft = d.B2BDrafts.Find(x => x.LeadId == l.Id) is { } x
                ? new { id = x.Id, draft_kind = x.Kind, linked_order_id = x.LinkedOrderId, linked_manufacturing_id = x.LinkedManufacturingId }
                : null
        }))));
        app.MapPut(root + "b2b/{id:long}/status", (HttpContext http, long id, SiteLeadStatusBody body) => SiteEdit(http, (d, session) =>
        {
            var lead = d.B2BLeads.Find(l => l.Id == id);
            if (lead is null) return SiteRefuse(404, "Заявка не найдена.");
            if (body.Status is not ("new" or "in_progress" or "processed" or "rejected")) return SiteRefuse(400, "Неизвестный статус заявки.");
            (lead.Status, lead.ContactNote, lead.AssignedName) = (body.Status, body.ContactNote?.Trim(), session.User.Name);
            return SiteOk(new { });
        }));
        app.MapPost(root + "b2b/{id:long}/qualify", (HttpContext http, long id, SiteQualifyBody body) => SiteEdit(http, (d, session) =>
        {
            var lead = d.B2BLeads.Find(l => l.Id == id);
            if (lead is null) return SiteRefuse(404, "Заявка не найдена.");
            if (body.Kind is not ("supply" or "manufacturing")) return SiteRefuse(400, "Черновик: supply или manufacturing.");
            var draft = d.B2BDrafts.Find(x => x.LeadId == id);
            if (draft is { LinkedOrderId: not null } or { LinkedManufacturingId: not null }) return SiteRefuse(409, "Черновик этой заявки уже передан в заказы.");
            if (draft is null) d.B2BDrafts.Add(draft = new B2BDraft { Id = NextId(d.B2BDrafts, x => x.Id), LeadId = id });
            draft.Kind = body.Kind;
            (lead.ContactNote, lead.AssignedName) = (body.ContactNote?.Trim(), session.User.Name);
            if (lead.Status == "new") lead.Status = "in_progress";
            return SiteOk(new { draftId = draft.Id });
        }));
        app.MapGet(root + "b2b/drafts/{id:long}", (HttpContext http, long id) => SiteRead(http, d =>
        {
            var draft = d.B2BDrafts.Find(x => x.Id == id);
            var lead = d.B2BLeads.Find(l => l.Id == draft?.LeadId);
            if (draft is null || lead is null) return SiteRefuse(404, "Черновик не найден.");
            var contact = string.IsNullOrWhiteSpace(lead.ContactName) ? "" : $"Контакт: {lead.ContactName}.\n";
            return SiteOk(new { draft_kind = draft.Kind, client_name = lead.Company, phone = lead.Phone, email = lead.Email, requirements = contact + lead.Message });
        }));
        app.MapPost(root + "b2b/drafts/{id:long}/link", (HttpContext http, long id, SiteLinkBody body) => SiteRead(http, d =>
        {
            var draft = d.B2BDrafts.Find(x => x.Id == id);
            if (draft is null) return SiteRefuse(404, "Черновик не найден.");
            if (body.OrderId <= 0) return SiteRefuse(400, "Нужен номер сохранённого заказа.");
            if (draft.Kind == "supply") draft.LinkedOrderId = body.OrderId;
            else draft.LinkedManufacturingId = body.OrderId;
            if (d.B2BLeads.Find(l => l.Id == draft.LeadId) is { } lead) lead.Status = "processed";
            return SiteOk(new { });
        }));
    }
}

/// <summary>A journal article; PublishedAt is UTC (a future one is a scheduled publication).</summary>
public sealed class SiteArticle
{
    public long Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Excerpt { get; set; }
    public string Body { get; set; } = string.Empty;
    public string? CoverUrl { get; set; }
    public string? Category { get; set; }
    public string? SeoTitle { get; set; }
    public string? SeoDescription { get; set; }
    public bool IsPublished { get; set; }
    public DateTime? PublishedAt { get; set; }
}

public sealed record SiteImage(string FileName, string ContentType, byte[] Bytes);

/// <summary>How a product takes part in the scent quiz: option codes per kind, intensity 1–3.</summary>
public sealed class ScentProfile
{
    public long ProductId { get; set; }
    public string[] Families { get; set; } = [];
    public string[] Scenes { get; set; } = [];
    public string[] Moods { get; set; } = [];
    public int Intensity { get; set; } = 2;
    public bool IsActive { get; set; } = true;
}

/// <summary>A quiz option: Kind family, scene or mood; Code unique within its kind; hidden ones stay on the products that use them.</summary>
public sealed class ScentOption
{
    public string Kind { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A customized editorial block of the home page or a world of scents (key world-*); without one the site shows its default.</summary>
public sealed class SiteSection
{
    public string Key { get; set; } = string.Empty;
    public string Eyebrow { get; set; } = string.Empty;
    public string Heading { get; set; } = string.Empty;
    public string Accent { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? ButtonText { get; set; }
    public long[] ProductIds { get; set; } = [];
    public int SortOrder { get; set; } = 100;
    public bool IsPublished { get; set; } = true;
    public string? SeoTitle { get; set; }
    public string? SeoDescription { get; set; }
}

/// <summary>
/// The app's CDEK overrides; all null means the site's own (.env) settings. Free delivery (the store pays) needs the
/// override on, goods of at least OverrideMinOrderRub and a package of at most OverrideMaxWeightGrams.
/// AutoShipmentEnabled registers the shipment once the order is fully paid.
/// </summary>
public sealed class SiteCdekPolicy
{
    public bool? OverrideEnabled { get; set; }
    public bool? AutoShipmentEnabled { get; set; }
    public int? OverrideMinOrderRub { get; set; }
    public int? OverrideMaxWeightGrams { get; set; }

    public bool Free(int goodsRub, int weightGrams) =>
        OverrideEnabled == true && goodsRub >= (OverrideMinOrderRub ?? 0) && weightGrams <= (OverrideMaxWeightGrams ?? int.MaxValue);
}

/// <summary>A promotion: automatic (Code null) or by promo code; percent or fixed rubles; one product or all (ProductId null).</summary>
public sealed class SitePromotion
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string DiscountKind { get; set; } = "percent";
    public int Percent { get; set; }
    public int FixedRub { get; set; }
    public int MinimumRub { get; set; }
    public int? MaxUses { get; set; }
    public bool Active { get; set; }
    public long? ProductId { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
}

public sealed class GiftSet
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<long> ProductIds { get; set; } = [];
    public bool Active { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A customer's review left on the site: State pending → approved or rejected.</summary>
public sealed class SiteReview
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string AuthorName { get; set; } = string.Empty;
    public int Rating { get; set; }
    public string State { get; set; } = "pending";
    public string Body { get; set; } = string.Empty;
    public List<string> Photos { get; set; } = [];
    public string? ShopReply { get; set; }
}

/// <summary>A mailing: draft → queued (or cancelled); the counters are letters accepted by SMTP, waiting and skipped.</summary>
public sealed class MailCampaign
{
    public long Id { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Eyebrow { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string ButtonTitle { get; set; } = string.Empty;
    public string ButtonUrl { get; set; } = string.Empty;
    public string Accent { get; set; } = "pine";
    public string Status { get; set; } = "draft";
    public int RecipientCount { get; set; }
    public int Delivered { get; set; }
    public int Pending { get; set; }
    public int Skipped { get; set; }
}

/// <summary>A visitor session that allowed analytics: its UTM source and how far it went (OrderId: the order it placed).</summary>
public sealed class SiteVisit
{
    public long Id { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public string? Source { get; set; }
    public string? Medium { get; set; }
    public string? Campaign { get; set; }
    public bool ViewedProduct { get; set; }
    public bool AddedToCart { get; set; }
    public bool Checkout { get; set; }
    public long? OrderId { get; set; }
    /// <summary>Seed only: the session started this many days before the backend's start.</summary>
    public double DaysAgo { set => StartedAt = DateTimeOffset.UtcNow.AddDays(-value); }
}

/// <summary>A B2B request from the site's form: new → in_progress → processed (its draft saved as an order) or rejected.</summary>
public sealed class B2BLead
{
    public long Id { get; set; }
    public string Company { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = "new";
    public string? AssignedName { get; set; }
    public string? ContactNote { get; set; }
}

/// <summary>A lead's draft for the order editor (supply) or the manufacturing editor, linked once that order is saved.</summary>
public sealed class B2BDraft
{
    public long Id { get; set; }
    public long LeadId { get; set; }
    public string Kind { get; set; } = "supply";
    public long? LinkedOrderId { get; set; }
    public long? LinkedManufacturingId { get; set; }
}

/// <summary>Payment details of a site order that the site analytics read.</summary>
public sealed partial class Order
{
    public DateTimeOffset? PaidAt { get; set; }
    /// <summary>What manual returns of the order have paid back.</summary>
    public int RefundedAmount { get; set; }
    /// <summary>Bonus points the customer spent on the order (1 point = 1 ₽): its Club discount.</summary>
    public int BonusPoints => BonusDiscount;
    /// <summary>Seed only: the order was placed and paid this many days before the backend's start.</summary>
    public double DaysAgo { set => CreatedAt = (PaidAt = DateTimeOffset.UtcNow.AddDays(-value)).Value; }
}
