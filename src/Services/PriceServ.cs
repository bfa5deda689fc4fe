/*
 * Reads price rows from the price API and posts a new row whose розница, с_налогом, маркетплейсы
 * and оптовая values are all derived from one cost, sebes. Every request goes through the shared
 * client in HttpClientProvider with mode escaped by Uri.EscapeDataString, so a null mode or
 * category throws before anything is sent. The reads turn a failed status or a JSON null into an
 * empty list; the write logs to the console and reports its outcome as a bool.
 */
using BrireLor;
using BrireLor.Models;
using BrireLor.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor.Services
{
    public class PriceServ
    {
        /// <summary>
        /// The argument order is mode then category, the reverse of SkladServ.GetAsync. Network and
        /// JSON errors are not caught here and reach the caller.
        /// </summary>
        public async Task<List<Price>> GetAsync(string mode, string category)
        {
            string Prl = $"api/price/reading?category={Uri.EscapeDataString(category)}&mode={Uri.EscapeDataString(mode)}";
            var response = await HttpClientProvider.Client.GetAsync(Prl);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<Price>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<Price>();
            }
            return new List<Price>();
        }
        public async Task<List<Price>> GetAll(string mode)
        {
            string Prl = $"api/price/readingall?mode={Uri.EscapeDataString(mode)}";
            var response = await HttpClientProvider.Client.GetAsync(Prl);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<Price>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<Price>();
            }
            return new List<Price>();
        }
        public async Task<bool> ReplenishPriceAsync(string mode, string naim, string categ, double sebes)
        {
            // Each figure is rounded from the unrounded sebes, not from the rounded розница, and
            // Math.Round uses banker's rounding. For sebes 100: розница 250, с_налогом 265,
            // маркетплейсы 412.5 rounds to 412, оптовая 228.8 rounds to 229.
            var sklad = new Price
            {
                наименование = naim,
                категория = categ,
                себестоимость = Convert.ToInt32(Math.Round(sebes)),
                розница = Convert.ToInt32(Math.Round(sebes * 250 / 100, 0)),
                с_налогом = Convert.ToInt32(Math.Round(sebes * 250 / 100 * 106 / 100, 0)),
                маркетплейсы = Convert.ToInt32(Math.Round(sebes * 250 / 100 * 165 / 100, 0)),
                оптовая = Convert.ToInt32(Math.Round(sebes / 100 * 220 / 100 * 104, 0))
            };

            string Prl = $"api/price/replenish?mode={Uri.EscapeDataString(mode)}";
            // The Price is built before this try, so an OverflowException from Convert.ToInt32 for
            // a huge sebes reaches the caller instead of returning false.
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
    }
}
