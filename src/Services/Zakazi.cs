/*
 * Client for the order endpoints under api/zakazi, following the same pattern as the other
 * services. Reads return case-insensitively deserialized lists, or an empty list on a non-success
 * status. Writes post one object and return whether the status was successful. On this side, an
 * order and its line items share nothing but the номер string the caller passes to PlusZak,
 * PlusDetailZak and later ReadingDetailZak.
 */
using System.Net.Http.Json;
using BrireLor.Models;
using System.Text.Json;

namespace BrireLor.Services;

public class Zakazi
{
    /// <summary>
    /// ЧТЕНИЕ ВСЕХ ЗАПИСЕЙ ФАЙЛА ЗАКАЗЫ
    /// </summary>
    public async Task<List<Zakaz>?> ReadingZakazi(string mode)
    {
        string endpoint = $"api/zakazi/readingzakazi?mode={Uri.EscapeDataString(mode)}";
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<Zakaz>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ЧТЕНИЕ ОДНОЙ ЗАПИСИ ИЗ ФАЙЛА ЗАКАЗЫ С ФИЛЬТРОМ
    /// </summary>
    public async Task<List<Zakaz>> ReadingZakaz(string nomber, string mode)
    {
        // The number filter still returns a list, so an unknown number gives an empty list and
        // several matches all come back.
        string endpoint = $"api/zakazi/readingzakaz?nomber={Uri.EscapeDataString(nomber)}&mode={Uri.EscapeDataString(mode)}";
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<Zakaz>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ЧТЕНИЕ ОДНОЙ ЗАПИСИ ИЗ ТАБЛИЦЫ ЗАКАЗЫ
    /// </summary>
    public async Task<List<ZakDetail>> ReadingDetailZak(string nomber, string mode)
    {
        // Формируем URL с учетом кино русских букв
        string endpoint = $"api/zakazi/readingdetail?nomber={Uri.EscapeDataString(nomber)}&mode={Uri.EscapeDataString(mode)}";
    
        // As in every reader here, a thrown request or a JSON error is not caught and reaches the
        // caller.
        var response = await HttpClientProvider.Client.GetAsync(endpoint);
        var json = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<ZakDetail>>(
                json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            ) ?? new();
        }
        return new();
    }
    
    
    /// <summary>
    /// ДОБАВЛЕНИЕ НОВОГО ЗАКАЗА
    /// </summary>
    public async Task<bool> PlusZak(string mode, string nomber, string client, DateOnly date, string contact, int summ, string payment, string paymentstatus, string status, string comment, string delivery)
    {
        // Ten of the eleven parameters map onto Zakaz properties, with mode going only into the
        // URL. payment and paymentstatus land in тип_оплаты and статус_оплаты, so swapping them at
        // a call site still compiles but fills the wrong fields.
        var newprod = new Zakaz { номер = nomber, заказчик = client, дата_заказа = date, контакт = contact, сумма = summ, 
            тип_оплаты = payment, статус_оплаты = paymentstatus, статус = status, комментарий = comment, доставка = delivery };
        
        string endpoint = $"api/zakazi/replenishzakaz?mode={Uri.EscapeDataString(mode)}";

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
    /// ДОБАВЛЕНИЕ НОВОЙ ЗАПИСИ В ТАБЛИЦЕ
    /// </summary>
    public async Task<bool> PlusDetailZak(string mode, string nomber, string name, string cat, int kol, int cost, string podzak)
    {
        // под_заказ is passed through as the caller's string with no check here.
        var newprod = new ZakDetail { номер = nomber, наименование = name, категория = cat, количество = kol, стоимость = cost, под_заказ = podzak  };
        
        string endpoint = $"api/zakazi/replenishdetail?mode={Uri.EscapeDataString(mode)}";
        
        try
        {
            var response = await HttpClientProvider.Client.PostAsJsonAsync(endpoint, newprod);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Exceptions become false, so a timeout and a server refusal look the same to the
            // caller.
            return false;
        }
    }
}
