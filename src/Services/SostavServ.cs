/*
 * Reads all SkladSost rows for a mode from the Sostav API through the shared HttpClientProvider
 * client. A failed status or a JSON null gives an empty list, while network and parse errors reach
 * the caller.
 */
using BrireLor;
using System.Net.Http;
using System.Text.Json;

namespace BrireLor.Services
{
    public class SostavServ
    {
        public async Task<List<SkladSost>> GetAsync(string mode)
        {
            string Prl = $"api/Sostav/reading?mode={Uri.EscapeDataString(mode)}";
            var response = await HttpClientProvider.Client.GetAsync(Prl);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<SkladSost>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<SkladSost>();
            }
            return new List<SkladSost>();
        }
    }
}
