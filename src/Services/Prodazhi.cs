/*
 * Wraps the sales endpoints under api/prodazi, plus one stock query under api/skladsvech. Readers
 * fetch all sales, the line items of one sale number, or the line items of all sales. Writers post
 * a new sale or a new line item built from their arguments and return whether the status was
 * successful. The stock query accepts either a bare JSON array or a wrapper object holding
 * dictionaries. It maps those dictionaries field by field and falls back to empty strings and
 * zeros.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;

namespace BrireLor.Services;

public class Prodazhi
{
    /// <summary>
    /// ЧТЕНИЕ ВСЕХ ЗАПИСЕЙ ФАЙЛА ПРОДАЖ
    /// </summary>
    public async Task<List<Prodazies>?> ReadingProdazhi(string mode)
    {
        string endpoint = $"api/prodazi/readingprod?mode={Uri.EscapeDataString(mode)}";
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            // Keys are matched case-insensitively, so a JSON key Номер still fills the номер
            // property.
            return System.Text.Json.JsonSerializer.Deserialize<List<Prodazies>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ЧТЕНИЕ ОДНОЙ ЗАПИСИ ИЗ ТАБЛИЦЫ ПРОДАЖ
    /// </summary>
    public async Task<List<ProdDetail>> ReadingDetailProd(string nomber, string mode)
    {
        // Формируем URL с учетом кино русских букв
        string endpoint = $"api/prodazi/readingdetail?nomber={Uri.EscapeDataString(nomber)}&mode={Uri.EscapeDataString(mode)}";
    
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<ProdDetail>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ЧТЕНИЕ ВСЕХ СТРОК ИЗ ТАБЛИЦЫ ПРОДАЖ
    /// </summary>
    public async Task<List<ProdDetail>> ReadingDetailProdAll(string mode)
    {
        // Формируем URL с учетом кино русских букв
        string endpoint = $"api/prodazi/readingdetailall?mode={Uri.EscapeDataString(mode)}";
    
        // No number filter is sent here, so the result holds the line items of every sale for the
        // mode.
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<ProdDetail>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ДОБАВЛЕНИЕ НОВОЙ ПРОДАЖИ
    /// </summary>
    public async Task<bool> PlusProd(string mode, string nomber, DateOnly date, string skld, int summ, string payment)
    {
        var newprod = new Prodazies { номер = nomber, дата = date, склад = skld, сумма = summ, способ_оплаты = payment };
        
        string endpoint = $"api/prodazi/replenishprod?mode={Uri.EscapeDataString(mode)}";

        try
        {
            // The sale is sent as a JSON body; a non-success status or any exception, including a
            // network failure, gives false.
            var response = await HttpClientProvider.Client.PostAsJsonAsync(endpoint, newprod);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    
    /// <summary>
    /// ДОБАВЛЕНИЕ НОВОЙ ЗАПИСИ В ТАБЛИЦЕ
    /// </summary>
    public async Task<bool> PlusDetailProd(string mode, string nomber, string name, string cat, int kol, int cost)
    {
        var newprod = new ProdDetail { номер = nomber, наименование = name, категория = cat, количество = kol, стоимость = cost  };
        
        string endpoint = $"api/prodazi/replenishdetail?mode={Uri.EscapeDataString(mode)}";
        
        try
        {
            var response = await HttpClientProvider.Client.PostAsJsonAsync(endpoint, newprod);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    
    /// <summary>
    /// ВЫБОРКА ТОВАРОВ В ТАБЛИЦУ СКЛАДА СВЕЧЕЙ
    /// </summary>
    public async Task<List<SkladSvechForProd>> SkladSvechReadForProd(string mode, string table)
    {
        // The response status is never checked in this method, so an error body is parsed as if it
        // were data and normally ends in the JsonException branch with an empty list.
        string endpoint = $"api/skladsvech/readingforprod?table={Uri.EscapeDataString(table)}&mode={Uri.EscapeDataString(mode)}";
        // The request and the body read sit outside the try, so a network failure is neither
        // logged nor caught here and reaches the caller.
        var httpResponce = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await httpResponce.Content.ReadAsStringAsync();
        
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        
            // 1. Десериализуем обертку
            var wrapper = json.TrimStart().StartsWith("[") ? null : JsonSerializer.Deserialize<WrapperClass>(json, options);
        
            // 2. Если обертка есть, извлекаем данные из свойства "data"
            if (wrapper?.Data != null)
            {
                // Превращаем List<Dictionary> в List<SkladSvechForProd> вручную
                var result = new List<SkladSvechForProd>();
                // Each value was deserialized as object, so it arrives as a JsonElement; a missing
                // key leaves text fields as empty strings and numeric fields as 0.
                foreach (var dict in wrapper.Data)
                {
                    // TryGetInt32 returns false for a fractional number, so 7.5 becomes 0, but on
                    // a JSON string such as "7" it throws InvalidOperationException. GetString
                    // also throws on a number and returns null for a JSON null. Either throw
                    // abandons the whole list for the general catch below.
                    result.Add(new SkladSvechForProd
                    {
                        наименование = dict.TryGetValue("наименование", out var n) && n is JsonElement jeN ? jeN.GetString() : "",
                        остаток = dict.TryGetValue("остаток", out var o) && o is JsonElement jeO && jeO.TryGetInt32(out int vO) ? vO : 0,
                        продано = dict.TryGetValue("продано", out var p) && p is JsonElement jeP && jeP.TryGetInt32(out int vP) ? vP : 0,
                        категория = dict.TryGetValue("категория", out var c) && c is JsonElement jeC ? jeC.GetString() : "",
                        себестоимость = dict.TryGetValue("себестоимость", out var s) && s is JsonElement jeS && jeS.TryGetInt32(out int vS) ? vS : 0,
                        розница = dict.TryGetValue("розница", out var r) && r is JsonElement jeR && jeR.TryGetInt32(out int vR) ? vR : 0,
                        с_налогом = dict.TryGetValue("с_налогом", out var t) && t is JsonElement jeT && jeT.TryGetInt32(out int vT) ? vT : 0,
                        маркетплейсы = dict.TryGetValue("маркетплейсы", out var m) && m is JsonElement jeM && jeM.TryGetInt32(out int vM) ? vM : 0,
                        оптовая = dict.TryGetValue("оптовая", out var z) && z is JsonElement jez && jez.TryGetInt32(out int vZ) ? vZ : 0
                    });
                }
                return result;
            }
            else
            {
                // Если это был обычный массив [...]
                return JsonSerializer.Deserialize<List<SkladSvechForProd>>(json, options) ?? new();
            }
        }
        catch (JsonException jsonEx)
        {
            // A wrapper whose data is null falls into the array branch, which fails on an object;
            // that error is logged here with the full body.
            Console.WriteLine($"Ошибка десериализации: {jsonEx.Message}. JSON: {json}");
            return new();
        }
        catch (Exception ex)
        {
            // Other exceptions, such as those from the JsonElement accessors above, are logged
            // without the body and also yield an empty list.
            Console.WriteLine($"Общая ошибка: {ex.Message}");
            return new();
        }
    }
}
