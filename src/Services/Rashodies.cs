/*
 * Client for the expense endpoints under api/rashody: one call reads all expense rows for a mode,
 * and the other posts a single row built from the month, cat, summ and skl arguments, with the
 * mode escaped into the query.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor.Services;

public class Rashodies
{
    /// <summary>
    /// ЧТЕНИЕ ВСЕХ ЗАПИСЕЙ ФАЙЛА РАСХОДЫ
    /// </summary>
    public async Task<List<Rashody>?> ReadingRashody(string mode)
    {
        string endpoint = $"api/rashody/reading?mode={Uri.EscapeDataString(mode)}";
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        // A non-success status yields an empty list rather than null, and a JSON null body is
        // replaced by an empty list too.
        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<Rashody>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ДОБАВЛЕНИЕ НОВОЙ ЗАПИСИ В ТАБЛИЦЕ
    /// </summary>
    public async Task<bool> PlusRashody(string mode, string month, string cat, int summ, string skl)
    {
        var newprod = new Rashody { месяц = month, категория = cat, сумма = summ, склад = skl  };
        
        string endpoint = $"api/rashody/replenishrashody?mode={Uri.EscapeDataString(mode)}";
        
        try
        {
            var response = await HttpClientProvider.Client.PostAsJsonAsync(endpoint, newprod);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Any exception becomes false, the same result as a rejected request.
            return false;
        }
    }
}
