/*
 * Data holder serialized by System.Text.Json that maps each English-named property to the Cyrillic
 * JSON key in its attribute.
 */
using System.Text.Json.Serialization;

namespace BrireLor.Models
{
    public class SpisanieDTO
    {
        [JsonPropertyName("наименование")]
        public string Name {get; set;}
        [JsonPropertyName("категория")]
        public string Category {get; set;}
        [JsonPropertyName("дата")]
        public DateOnly DateOfSpis {get; set;}
        [JsonPropertyName("колво")]
        public int Kolvo {get; set;}
        /// <summary>
        /// Nullable, so the JSON may omit this key or send null for it.
        /// </summary>
        [JsonPropertyName("склад")]
        public string? SkladSpis { get; set; }
    }
}
