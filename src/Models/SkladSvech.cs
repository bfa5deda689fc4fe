/*
 * Data holder for System.Text.Json in which each English-named property is read and written under
 * the Cyrillic key given by its attribute.
 */
using System.Text.Json.Serialization;

namespace BrireLor.Models;

public class SkladSvech
{
    [JsonPropertyName("категория")]
    public string Category { get; set; }
    [JsonPropertyName("наименование")]
    public string Name { get; set; }
    [JsonPropertyName("остаток")]
    public int Stock { get; set; }
    [JsonPropertyName("продано")]
    public int Sold { get; set; }
}
