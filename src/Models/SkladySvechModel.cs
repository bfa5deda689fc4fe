/*
 * Wraps a single string serialized under one Cyrillic JSON key.
 */
using System.Text.Json.Serialization;

namespace BrireLor.Models;

public class SkladySvechModel
{
    [JsonPropertyName("склады")]
    public string Sklady { get; set; }

}
