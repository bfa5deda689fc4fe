/*
 * Wraps the shipment endpoints under api/otgruzki: two readers fetch all shipments or the line
 * items of one shipment number, and two writers post a new shipment or a new line item. Every call
 * goes through HttpClientProvider.Client and sends the caller's mode as an escaped query value.
 * Readers answer a non-success status with an empty list, and writers return the status as a bool.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor.Services;

public class Otgruzki
{
    /// <summary>
    /// ЧТЕНИЕ ВСЕХ ЗАПИСЕЙ ФАЙЛА ОТГРУЗКИ ТОВАРОВ
    /// </summary>
    public async Task<List<Otgruz>?> ReadingOtgruzki(string mode)
    {
        // Escaping keeps the query intact for any mode text: a mode of a&b is sent as a%26b rather
        // than splitting into a second parameter.
        string endpoint = $"api/otgruzki/readingotgruz?mode={Uri.EscapeDataString(mode)}";
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        // Only a success body is deserialized; an exception from GetAsync or malformed JSON is not
        // caught here and reaches the caller.
        if (response.IsSuccessStatusCode)
        {
            // A JSON body of null deserializes to null and ?? new() replaces it, so this method
            // never returns null despite its nullable return type.
            return System.Text.Json.JsonSerializer.Deserialize<List<Otgruz>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ЧТЕНИЕ ОДНОЙ ЗАПИСИ ИЗ ТАБЛИЦЫ ОТГРУЗКИ
    /// </summary>
    public async Task<List<OtgrDetail>> ReadingDetailOtgr(string nomber, string mode)
    {
        // Формируем URL с учетом кино русских букв
        string endpoint = $"api/otgruzki/readingdetail?nomber={Uri.EscapeDataString(nomber)}&mode={Uri.EscapeDataString(mode)}";
    
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<OtgrDetail>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ДОБАВЛЕНИЕ НОВОЙ ОТГРУЗКИ
    /// </summary>
    public async Task<bool> PlusOtgr(string mode, string nomber, DateOnly date, string skld, int summ, int rash)
    {
        var newprod = new Otgruz { номер = nomber, дата = date, склад = skld, сумма = summ, расходы = rash };
        
        string endpoint = $"api/otgruzki/replenishotgruz?mode={Uri.EscapeDataString(mode)}";

        try
        {
            var response = await HttpClientProvider.Client.PostAsJsonAsync(endpoint, newprod);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Any exception, including a network failure, becomes false, so the caller sees it the
            // same as a rejected request.
            return false;
        }
    }
    
    
    /// <summary>
    /// ДОБАВЛЕНИЕ НОВОЙ ЗАПИСИ В ТАБЛИЦЕ
    /// </summary>
    public async Task<bool> PlusDetailOtgr(string mode, string nomber, string name, string cat, int kol, int cost)
    {
        var newprod = new OtgrDetail { номер = nomber, наименование = name, категория = cat, количество = kol, стоимость = cost  };
        
        string endpoint = $"api/otgruzki/replenishdetail?mode={Uri.EscapeDataString(mode)}";
        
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
}
