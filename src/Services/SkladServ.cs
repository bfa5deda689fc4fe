/*
 * Reads sklad rows from the sklad API and posts new rows and changes to a row's остаток, sending
 * every request through the shared client in HttpClientProvider with an escaped mode parameter.
 * The category read and the full read deserialize into different types, SkladItem and Sklad, so
 * their results are not interchangeable. Reads return an empty list on a failed status or a JSON
 * null. Writes log the status, plus the response body on failure, and return a bool.
 */
using BrireLor;
using BrireLor.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor.Services
{
    public class SkladServ
    {
        /// <summary>
        /// Takes category before mode, unlike PriceServ.GetAsync; request and parse errors are not
        /// caught.
        /// </summary>
        public async Task<List<SkladItem>> GetAsync(string category, string mode)
        {
            string Prl = $"api/sklad/reading?category={Uri.EscapeDataString(category)}&mode={Uri.EscapeDataString(mode)}";
            var response = await HttpClientProvider.Client.GetAsync(Prl);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<SkladItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<SkladItem>();
            }
            return new List<SkladItem>();
        }
        public async Task<List<Sklad>> GetAll(string mode)
        {
            string Prl = $"api/sklad/readingall?mode={Uri.EscapeDataString(mode)}";
            var response = await HttpClientProvider.Client.GetAsync(Prl);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<Sklad>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<Sklad>();
            }
            return new List<Sklad>();
        }
        /// <summary>
        /// The fields are posted exactly as given, with no rounding or derived values, unlike the
        /// price replenish.
        /// </summary>
        public async Task<bool> ReplenishSkladAsync(string mode, string naim, string categ, int kolv, int cost, string metr)
        {
            var sklad = new Sklad
            {
                наименование = naim,
                категория = categ,
                количество = kolv,
                стоимость = cost,
                метрика = metr
            };

            string Prl = $"api/sklad/replenish?mode={Uri.EscapeDataString(mode)}";
            try
            {
                var result = await HttpClientProvider.Client.PostAsJsonAsync(Prl, sklad);
                if (result.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Пополнение успешно! Статус: {result.StatusCode}");
                    return true;
                }
                else
                {
                    // Reading the body after a failed status puts the server's error text into the
                    // console line.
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
        /// <summary>
        /// The new остаток travels as a string, and Id picks the row to change. With no try block,
        /// a network failure throws to the caller instead of becoming false as it does in
        /// ReplenishSkladAsync.
        /// </summary>
        public async Task<bool> MinusSkladAsync(long id, string kolv, string mode)
        {
            var sklad = new SkladMinus
            {
                Id = id,
                остаток = kolv
            };
            string Prl = $"api/sklad/correct?mode={Uri.EscapeDataString(mode)}";

            var result = await HttpClientProvider.Client.PostAsJsonAsync(Prl, sklad);
            if (result.IsSuccessStatusCode)
            {
                Console.WriteLine($"Уменьшение успешно! Статус: {result.StatusCode}");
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
    }
}
