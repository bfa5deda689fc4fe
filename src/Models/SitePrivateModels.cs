/*
 * Editor and lookup models for the site: customers with a bonus balance, articles with their
 * publish state, product options, scent profiles and scent options, image upload results, and
 * editorial sections linked to product ids. The only logic is in two display strings, the
 * customer's ToString and the article's DisplayTitle, which is kept out of JSON.
 */
namespace BrireLor.Models
{
    public sealed class SitePrivateCustomerModel
    {
        public long Id { get; set; }
        /// <summary>
        /// Phone has no initializer, unlike the other strings, so it is null unless set.
        /// </summary>
        public string Phone { get; set; }
        public string FullName { get; set; } = "";
        public string Email { get; set; } = "";
        public bool Emailverified { get; set; }
        public int Balance { get; set; }
        /// <summary>
        /// Joins name, email and balance with middle dots; Balance is printed as a plain integer
        /// followed by the word for bonuses.
        /// </summary>
        public override string ToString() => $"{FullName} · {Email} · {Balance} бонусов";
    }

    public sealed class SiteArticleEditorModel
    {
        public long Id { get; set; }
        public string Slug { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Excerpt { get; set; }
        public string Body { get; set; } = "";
        public string? CoverUrl { get; set; }
        public string? Category { get; set; }
        public string? SeoTitle { get; set; }
        public string? SeoDescription { get; set; }
        public bool IsPublished { get; set; }
        public DateTime? PublishedAt { get; set; }
        /// <summary>
        /// JsonIgnore keeps this computed title out of JSON in both directions. An unpublished
        /// article is a draft whatever PublishedAt holds. A published one with PublishedAt later
        /// than DateTime.UtcNow is scheduled, and one with a null or past PublishedAt counts as
        /// published. PublishedAt is compared with UtcNow as it is, with no time zone conversion.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayTitle => $"{(IsPublished ? (PublishedAt is { } publishAt && publishAt > DateTime.UtcNow ? "◷ Запланирована" : "● Опубликована") : "○ Черновик")} · {Title} ({Slug})";
    }

    public sealed class SiteProductOption
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class SiteScentProfileEditorModel
    {
        public long ProductId { get; set; }
        /// <summary>
        /// Families, Scenes and Moods start as empty arrays, so they are not null unless assigned;
        /// Intensity starts at 2 and IsActive at true.
        /// </summary>
        public string[] Families { get; set; } = Array.Empty<string>();
        public string[] Scenes { get; set; } = Array.Empty<string>();
        public string[] Moods { get; set; } = Array.Empty<string>();
        public int Intensity { get; set; } = 2;
        public bool IsActive { get; set; } = true;
    }
    public sealed class SiteScentOptionEditorModel
    {
        /// <summary>
        /// Kind is "family", "scene" or "mood"; Code is unique only within its kind.
        /// </summary>
        public string Kind { get; set; } = "";
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public int SortOrder { get; set; }
        /// <summary>
        /// Defaults to true: a new option is sent without it and must stay visible in the quiz.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    public sealed class SiteArticleImageUploadResult
    {
        public string Url { get; set; } = "";
        public string FileName { get; set; } = "";
    }

    public sealed class SiteEditorialSectionEditorModel
    {
        public string Key { get; set; } = "";
        public string Eyebrow { get; set; } = "";
        public string Heading { get; set; } = "";
        public string Accent { get; set; } = "";
        public string Description { get; set; } = "";
        public string? ImageUrl { get; set; }
        public string? ButtonText { get; set; }

        /// <summary>
        /// ProductIds starts as an empty array; a new section gets SortOrder 100 and is published
        /// by default.
        /// </summary>
        public long[] ProductIds { get; set; } = Array.Empty<long>();
        public int SortOrder { get; set; } = 100;
        public bool IsPublished { get; set; } = true;
        public string? SeoTitle { get; set; }
        public string? SeoDescription { get; set; }
    }

    /// <summary>
    /// As a record, two options with the same Key and Name compare equal.
    /// </summary>
    public sealed record SiteEditorialSectionOption(string Key, string Name);
}
