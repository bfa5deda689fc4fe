/*
 * Maps a product record whose property names stand in lowercase; TovariDTO extends it with the
 * category name and price fields. photos starts as an empty array, so code can enumerate it
 * without a null check when the source omits it; an explicit JSON null would still replace it.
 */
using System.Text.Json.Serialization;
namespace BrireLor.Models
{
    public class TovariModel
    {
        public long id { get; set; }
        /// <summary>
        /// category_id is not nullable, unlike CategoryId in ProductUpdateModel, so a missing value
        /// reads as 0.
        /// </summary>
        public long category_id { get; set; }
        public string articul { get; set; }
        public string name { get; set; }
        public bool? showcatalog { get; set; }
        public string status { get; set; }
        public string description { get; set; }
        public string barcode { get; set; }
        public string ozonbarcode { get; set; }
        public string slug { get; set; }
        public string seotitle { get; set; }
        public string seodescription { get; set; }
        public string aroma { get; set; }
        public string aromadescription { get; set; }
        public string composition { get; set; }
        public string wicktype { get; set; }
        public int? weightgrams { get; set; }
        public decimal? packagewidthcm { get; set; }
        public decimal? packageheightcm { get; set; }
        public decimal? packagelengthcm { get; set; }
        public int? packageweightgrams { get; set; }
        public int? volumeml { get; set; }
        public decimal? burntimehours { get; set; }
        public string dimensions { get; set; }
        public string containermaterial { get; set; }
        public string safetyinstructions { get; set; }
        public string packagecontents { get; set; }
        public string[] photos { get; set; } = Array.Empty<string>();
    }
    public class TovariDTO : TovariModel
    {
        public string category_name { get; set; }
        /// <summary>
        /// prime exists only here and has no counterpart in ProductUpdateModel, so the edit request
        /// cannot send it; the other four prices keep the same int and decimal split.
        /// </summary>
        public int? prime { get; set; }
        public int? retail { get; set; }
        public int? marketplace { get; set; }
        public int? wholesale { get; set; }
        public decimal? website { get; set; }

    }
}
