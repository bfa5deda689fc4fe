/*
 * Carries a product edit request built to send only what was edited. Fields mirror the product
 * card with nullable numbers and prices, so an unset value differs from zero. ChangedFields names
 * edited properties case-insensitively and is not serialized, nor is HasChanges. New photos travel
 * in PhotoFiles, and GalleryJson orders them together with kept photos.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrireLor.Models
{
    public class ProductUpdateModel
    {
        public long Id { get; set; }
        public long? CategoryId { get; set; }
        /// <summary>
        /// The string properties have no initializers, so they stay null until set.
        /// </summary>
        public string Articul { get; set; }
        public string Name { get; set; }
        public bool? ShowCatalog { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public string Barcode { get; set; }
        public string OzonBarcode { get; set; }
        public string Slug { get; set; }
        public string SeoTitle { get; set; }
        public string SeoDescription { get; set; }
        public string Aroma { get; set; }
        public string AromaDescription { get; set; }
        public string Composition { get; set; }
        public string WickType { get; set; }
        public int? WeightGrams { get; set; }
        public decimal? PackageWidthCm { get; set; }
        public decimal? PackageHeightCm { get; set; }
        public decimal? PackageLengthCm { get; set; }
        public int? PackageWeightGrams { get; set; }
        public int? VolumeMl { get; set; }
        public decimal? BurnTimeHours { get; set; }
        public string Dimensions { get; set; }
        public string ContainerMaterial { get; set; }
        public string SafetyInstructions { get; set; }
        public string PackageContents { get; set; }
                                                      // 💰 цены
        public int? Retail { get; set; }
        /// <summary>
        /// Retail, Marketplace and Wholesale are whole numbers while Website is decimal, so only
        /// the Website price can hold a fractional part.
        /// </summary>
        public int? Marketplace { get; set; }
        public int? Wholesale { get; set; }
        public decimal? Website { get; set; }

        // ✅ только изменённые поля
        [JsonIgnore]
        public HashSet<string> ChangedFields { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Any non-null GalleryJson, even one listing no photos, makes HasChanges true without
        /// touching ChangedFields.
        /// </summary>
        [JsonIgnore]
        public bool HasChanges =>
            ChangedFields.Count > 0 || GalleryJson != null;

        // Галерея фото в актуальном порядке: ExistingUrl = уже загруженное фото,
        // UploadIndex = индекс фото в PhotoFiles.
        public string? GalleryJson { get; set; }
        // 🔁 режим работы
        public string mode { get; set; } = "test";

        // 🔹 список фото
        public List<ProductPhotoUploadModel> PhotoFiles { get; set; }
            = new List<ProductPhotoUploadModel>();
    }
   
}
