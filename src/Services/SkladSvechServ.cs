/*
 * Talks to the skladsvech API: it posts rows into a named table, reads a table's rows, reads the
 * list of sklady, posts a SpisanieDTO and posts a new sklad name. Every call uses the shared
 * client in HttpClientProvider with an escaped mode. Both reads accept either a bare JSON array or
 * an object whose Data entries are keyed by Russian field names, and both fall back to an empty
 * list when parsing fails. Of the writes, only SpisanieAsync logs.
 */
using BrireLor;
using BrireLor.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor.Services
{
    public class SkladSvechServ
    {
        // для пополнения склада
        public async Task<bool> PlusSkladSvechAsync(string table, string mode, string naim, string categ, int ost, int prod)
        {
            var sklad = new SkladSvech
            {
                Name = naim,
                Category = categ,
                Stock = ost,
                Sold = prod
            };
            string Prl = $"api/skladsvech/edit?mode={Uri.EscapeDataString(mode)}&table={Uri.EscapeDataString(table)}";
            try
            {
                var result = await HttpClientProvider.Client.PostAsJsonAsync(Prl, sklad);
                return result.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
        //получение таблиц с данными
        public async Task<List<SkladSvech>> GetAsync(string mode, string table)
        {
            string Prl = $"api/skladsvech/reading?table={Uri.EscapeDataString(table)}&mode={Uri.EscapeDataString(mode)}";
            // The status code is never checked, so a non-JSON error body ends in the JsonException
            // branch and yields an empty list. A failure of the request itself happens outside the
            // try and reaches the caller.
            var response = await HttpClientProvider.Client.GetAsync(Prl);
            var json = await response.Content.ReadAsStringAsync();

            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Попробуем десериализовать в обертку
                var wrapper = json.TrimStart().StartsWith("[") ? null : JsonSerializer.Deserialize<WrapperClass>(json, options);
                if (wrapper?.Data != null)
                {
                    var list = new List<SkladSvech>();
                    foreach (var item in wrapper.Data)
                    {
                        var skladItem = new SkladSvech
                        {
                            Name = item.TryGetValue("наименование", out var nameValue) && nameValue is JsonElement nameElement
                                ? nameElement.GetString() : "",
                            Stock = item.TryGetValue("остаток", out var ostValue) && ostValue is JsonElement ostElement && ostElement.TryGetInt32(out int ostInt)
                                ? ostInt : 0,
                            Sold = item.TryGetValue("продано", out var prodValue) && prodValue is JsonElement prodElement && prodElement.TryGetInt32(out int prodInt)
                                ? prodInt : 0,
                            Category = item.TryGetValue("категория", out var categValue) && categValue is JsonElement categElement
                                ? categElement.GetString() : ""
                        };
                        list.Add(skladItem);
                    }
                    return list;
                }
                else
                {
                    // Попробуем десериализовать как список SkladSvech напрямую
                    return JsonSerializer.Deserialize<List<SkladSvech>>(json, options) ?? new List<SkladSvech>();
                }
            }
            catch (JsonException ex)
            {
                // The raw JSON is printed with the error so the body the server actually sent can
                // be seen.
                Console.WriteLine($"Ошибка десериализации: {ex.Message}. JSON: {json}");
                return new List<SkladSvech>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Общая ошибка: {ex.Message}");
                return new List<SkladSvech>();
            }
        }
        public async Task<List<SkladySvechModel>> SkladySvechReading(string mode)
        {
            // Same two-shape parsing as GetAsync, including the unchecked status.
            string Prl = $"api/skladsvech/skladynames?&mode={Uri.EscapeDataString(mode)}";
            var response = await HttpClientProvider.Client.GetAsync(Prl);
            var json = await response.Content.ReadAsStringAsync();

            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Попробуем десериализовать в обертку
                var wrapper = json.TrimStart().StartsWith("[") ? null : JsonSerializer.Deserialize<WrapperClass>(json, options);
                if (wrapper?.Data != null)
                {
                    var list = new List<SkladySvechModel>();
                    foreach (var item in wrapper.Data)
                    {
                        var skladItem = new SkladySvechModel
                        {
                            Sklady = item.ContainsKey("склады") ? item["склады"]?.ToString() : ""
                        };
                        list.Add(skladItem);
                    }
                    return list;
                }
                else
                {
                    // Попробуем десериализовать как список SkladySvech напрямую
                    return JsonSerializer.Deserialize<List<SkladySvechModel>>(json, options) ?? new List<SkladySvechModel>();
                }
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"Ошибка десериализации: {ex.Message}. JSON: {json}");
                return new List<SkladySvechModel>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Общая ошибка: {ex.Message}");
                return new List<SkladySvechModel>();
            }
        }
        /// <summary>
        /// Posts naim, kol, date and skld as one SpisanieDTO; a failed status logs the body and any
        /// exception is logged, and both give false.
        /// </summary>
        public async Task<bool> SpisanieAsync(string mode, string naim, DateOnly date, int kol, string skld)
        {
            var spisSklad = new SpisanieDTO
            {
                Name = naim,
                DateOfSpis = date,
                Kolvo = kol,
                SkladSpis = skld
            };


            string Prl = $"api/skladsvech/spisanies?mode={Uri.EscapeDataString(mode)}";
            try
            {
                var result = await HttpClientProvider.Client.PostAsJsonAsync(Prl, spisSklad);
                if (result.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Пополнение успешно! Статус: {result.StatusCode}");
                    return true;
                }
                else
                {
                    var status = result.StatusCode.ToString();
                    var body = await result.Content.ReadAsStringAsync();
                    Console.WriteLine($"Ошибка: {status} - {body}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Произошла ошибка: {ex.Message}");
                return false;
            }

        }
        public async Task<bool> NewSkladAsync(string mode, string name)
        {
            string Prl = $"api/skladsvech/newsklad?mode={Uri.EscapeDataString(mode)}";
            try
            {
                // The name is posted as a bare JSON string literal, not as an object; exceptions
                // become false without logging.
                var result = await HttpClientProvider.Client.PostAsJsonAsync(Prl, name);
                return result.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
