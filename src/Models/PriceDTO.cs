/*
 * Holds a catalog price row whose lower-case properties carry the serialized data, plus a photo
 * gallery for the UI to bind to. Assigning photos cleans the URL list, builds an index-matched
 * array of image sources and resets the gallery position. CurrentPhotoIndex wraps around the list
 * and AdvancePhoto steps it forward. UseCachedPhotoFiles swaps remote sources for files already on
 * disk. The file also holds the site margin settings and a recalculation result.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrireLor.Models
{
    /// <summary>
    /// Members marked JsonIgnore are view state and stay out of System.Text.Json serialization; the
    /// other public properties carry the row data.
    /// </summary>
    public class PriceDTO : INotifyPropertyChanged
    {
        public long id { get; set; }
        public long category_id { get; set; }
        public string articul { get; set; }
        public string name { get; set; }
        public bool? showcatalog { get; set; }
        public string status { get; set; }
        public string description { get; set; }
        public string barcode { get; set; }
        public string ozonbarcode { get; set; }
        public long idtovara { get; set; }
        public int prime { get; set; }
        public int retail { get; set; }
        public int marketplace { get; set; }
        public int wholesale { get; set; }
        public decimal? website { get; set; }

        /// <summary>
        /// _photos and _photoSources stay index-aligned: the setter builds the second array from
        /// the first, and UseCachedPhotoFiles only replaces entries in place.
        /// </summary>
        private string[] _photos = Array.Empty<string>();
        private ImageSource[] _photoSources = Array.Empty<ImageSource>();

        public string[] photos
        {
            get => _photos;
            set
            {
                // Null input becomes an empty array. Null or blank URLs are dropped and the rest
                // are trimmed, so [' a ', '', null] becomes ['a'].
                _photos = value?
                    .Where(url => !string.IsNullOrWhiteSpace(url))
                    .Select(url => url.Trim())
                    .ToArray() ?? Array.Empty<string>();
                // An entry is null when its URL is not absolute, so CurrentPhotoSource can be null
                // while HasPhotos is true.
                _photoSources = _photos.Select(CreateRemoteSource).ToArray();
                // The field is reset directly, bypassing the CurrentPhotoIndex setter, so its
                // notifications are raised by hand below. GalleryIsCached is cleared because any
                // cached files belong to the previous list.
                _currentPhotoIndex = 0;
                GalleryIsCached = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasPhotos));
                OnPropertyChanged(nameof(HasNoPhotos));
                OnPropertyChanged(nameof(HasMultiplePhotos));
                OnPropertyChanged(nameof(CurrentPhotoIndex));
                OnPropertyChanged(nameof(CurrentPhotoUrl));
                OnPropertyChanged(nameof(CurrentPhotoSource));
                OnPropertyChanged(nameof(PhotoCounter));
            }
        }
        public string slug { get; set; }
        public string aroma { get; set; }
        public string aromadescription { get; set; }
        public string composition { get; set; }
        public string wicktype { get; set; }
        public int? weightgrams { get; set; }
        public int? volumeml { get; set; }
        public decimal? burntimehours { get; set; }
        public string dimensions { get; set; }
        public string containermaterial { get; set; }
        public string safetyinstructions { get; set; }
        public string packagecontents { get; set; }

        [JsonIgnore] public ImageSource BarcodeImage { get; set; }
        /// <summary>
        /// These read the photos getter, which never returns null because the setter maps null to
        /// an empty array.
        /// </summary>
        [JsonIgnore] public bool HasPhotos => photos.Length > 0;
        [JsonIgnore] public bool HasNoPhotos => !HasPhotos;
        [JsonIgnore] public bool HasMultiplePhotos => photos.Length > 1;

        /// <summary>
        /// The clamp only guards the read; the index setter already keeps the value in range.
        /// </summary>
        [JsonIgnore]
        public string CurrentPhotoUrl => photos.Length == 0
            ? null
            : photos[Math.Clamp(_currentPhotoIndex, 0, photos.Length - 1)];

        [JsonIgnore]
        public ImageSource CurrentPhotoSource => _photoSources.Length == 0
            ? null
            : _photoSources[Math.Clamp(_currentPhotoIndex, 0, _photoSources.Length - 1)];

        /// <summary>
        /// Set only by UseCachedPhotoFiles and cleared on each photos assignment; nothing in this
        /// class reads it.
        /// </summary>
        [JsonIgnore] public bool GalleryIsCached { get; private set; }

        /// <summary>
        /// One-based for display, so index 0 of 3 photos shows '1 / 3'.
        /// </summary>
        [JsonIgnore]
        public string PhotoCounter => photos.Length == 0
            ? string.Empty
            : $"{_currentPhotoIndex + 1} / {photos.Length}";

        private int _currentPhotoIndex;

        [JsonIgnore]
        public int CurrentPhotoIndex
        {
            get => _currentPhotoIndex;
            set
            {
                // Wraps modulo the photo count, and adding the count again keeps negative values
                // in range. With 3 photos, 3 becomes 0 and -1 becomes ((-1 % 3) + 3) % 3 = 2. With
                // no photos, every value becomes 0.
                int normalizedIndex = photos.Length == 0
                    ? 0
                    : ((value % photos.Length) + photos.Length) % photos.Length;

                if (_currentPhotoIndex == normalizedIndex)
                {
                    return;
                }

                _currentPhotoIndex = normalizedIndex;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CurrentPhotoUrl));
                OnPropertyChanged(nameof(CurrentPhotoSource));
                OnPropertyChanged(nameof(PhotoCounter));
            }
        }

        /// <summary>
        /// Steps forward one photo through the setter, wrapping from the last to the first; with
        /// zero or one photo it does nothing.
        /// </summary>
        public void AdvancePhoto()
        {
            if (photos.Length > 1)
            {
                CurrentPhotoIndex++;
            }
        }

        /// <summary>
        /// Expects one path per cleaned photo, in the same order. A count mismatch returns without
        /// any change and leaves GalleryIsCached false.
        /// </summary>
        public void UseCachedPhotoFiles(IReadOnlyList<string> paths)
        {
            if (paths.Count != _photos.Length)
            {
                return;
            }

            for (var index = 0; index < paths.Count; index++)
            {
                var path = paths[index];
                // A blank path or a missing file keeps the existing remote source at that index,
                // yet GalleryIsCached still becomes true below.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    // The lambda captures this iteration's path and opens a new read stream each
                    // time the image source asks for one.
                    _photoSources[index] = ImageSource.FromStream(() => File.OpenRead(path));
                }
            }

            GalleryIsCached = true;
            // Only CurrentPhotoSource is raised, since the URLs, count and index are unchanged.
            OnPropertyChanged(nameof(CurrentPhotoSource));
        }

        /// <summary>
        /// Relative or malformed strings yield null rather than an exception.
        /// </summary>
        private static ImageSource CreateRemoteSource(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return null;
            }

            return new UriImageSource
            {
                Uri = uri,
                CachingEnabled = true,
                CacheValidity = TimeSpan.FromDays(7)
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Целевые параметры маржинальности сайта.
    public sealed class SiteTargetSettingsModel
    {
        // Комиссия эквайринга за заказ с сайта.
        public decimal AcquiringPct { get; set; }

        // Налог с выручки с сайта.
        public decimal TaxPct { get; set; }

        // Какую чистую прибыль оставить себе с заказа.
        public decimal TargetProfit { get; set; }

        // Фиксированная наценка за единицу.
        public decimal ExtraFixedPerUnit { get; set; }

        // Шаг округления цены сайта.
        public decimal RoundStep { get; set; }

        // Стоимость сопровождения сайта в месяц.
        public decimal SiteMonthlyCost { get; set; }

        // Затраты на почтовые рассылки в месяц.
        public decimal MailMonthlyCost { get; set; }

        // Бюджет рекламы в месяц.
        public decimal AdvertisingMonthlyBudget { get; set; }

        // Ожидаемый месячный объем продаж с сайта в шт.
        public decimal? ProjectedUnitsPerMonth { get; set; }

        // Расход рекламы на один заказ с сайта.
        public decimal AdvertisingPerOrder { get; set; }

        // Затраты на доставку до магазина на один заказ с сайта.
        public decimal DeliveryShopPerOrder { get; set; }

        // Среднее число единиц в одном заказе с сайта.
        public decimal? ExpectedUnitsPerOrder { get; set; }
    }

    public sealed class SiteTargetRecalculateResult
    {
        public int Recalculated { get; set; }
    }
}
