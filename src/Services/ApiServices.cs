/*
 * Client-side gateway to the application's HTTP API: each public method turns its arguments into a
 * relative URL, with query values passed through Uri.EscapeDataString, plus an optional JSON or
 * multipart body. It sends the request through one static HttpClient and maps the response to a
 * model, a file, a flag or an exception. Every call shares that client's JwtAuthenticationHandler,
 * base address and 3-minute timeout; the session methods also read and write AuthTokenStore, and
 * GetCurrentProfileAsync runs the legacy-session upgrade before it queries auth/me. Failure
 * handling differs by area: private helpers for each area turn a bad status into an exception, a
 * null, an empty list, false, or an operation-result object carrying the server's message. File
 * downloads take the name from Content-Disposition and fall back to fixed or GUID-based names.
 */
using System.Text;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrireLor.Services;
using BrireLor.Models;

namespace BrireLor.Services
{
    /// <summary>
    /// Every field is static, so all instances of this class send through the same client, handler
    /// and serializer options; creating several instances adds no connections and no separate
    /// state.
    /// </summary>
    public class ApiServices
    {
        /// <summary>
        /// Built once per process with JwtAuthenticationHandler as its handler, so every request
        /// from every method passes through that handler, and relative paths such as "auth/me" are
        /// resolved against ApiConfiguration.BaseAddress. The 3-minute Timeout bounds each request
        /// as a whole. With the default completion option that includes downloading the body; for
        /// calls using ResponseHeadersRead it covers only the wait for headers. A caller's token
        /// can end a request sooner but never extend it.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new JwtAuthenticationHandler())
        {
            BaseAddress = ApiConfiguration.BaseAddress,
            Timeout = TimeSpan.FromMinutes(3)
        };

        /// <summary>
        /// Case-insensitive matching lets supply-document responses bind whether the server sends
        /// camelCase or PascalCase names. No naming policy is set, so when these options serialize
        /// a request body, property names go out as declared on the model rather than camel-cased
        /// as the parameterless Json overloads do.
        /// </summary>
        private static readonly JsonSerializerOptions SupplyDocumentsJson = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Same settings as SupplyDocumentsJson, kept as a separate instance for the employee and
        /// work-service-task calls, so changing it affects only those calls. Request bodies sent
        /// with it also keep the declared property casing.
        /// </summary>
        private static readonly JsonSerializerOptions WorkforceJson = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Asks the server to end the current session with a bodyless POST; AuthTokenStore is not
        /// touched here, so any locally stored tokens stay where they are.
        /// </summary>
        public async Task RevokeCurrentSessionAsync()
        {
            // The 5-second source bounds this call far below the client's 3-minute timeout, so a
            // slow or unreachable server surfaces as an OperationCanceledException after 5 seconds
            // instead of holding up the caller.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using HttpResponseMessage response =
                await _httpClient.PostAsync("auth/logout", null, cts.Token);
            // Any non-2xx status throws HttpRequestException, so a rejected logout reaches the
            // caller as an exception rather than passing silently.
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Exchanges a stored refresh token that lacks the "cdmx_" prefix for a new session through
        /// auth/refresh and saves that session; blank tokens and tokens already carrying the prefix
        /// cause no request at all.
        /// </summary>
        private async Task UpgradeLegacySessionIfNeededAsync(CancellationToken ct)
        {
            string? refreshToken = await AuthTokenStore.GetRefreshTokenAsync();
            // IsNullOrWhiteSpace runs first, so StartsWith is never reached with null; the
            // comparison is ordinal, so the prefix must match exactly, including case.
            if (string.IsNullOrWhiteSpace(refreshToken) ||
                refreshToken.StartsWith("cdmx_", StringComparison.Ordinal))
            {
                return;
            }

            using HttpResponseMessage response =
                await _httpClient.PostAsJsonAsync("auth/refresh", new { refreshToken }, ct);
            // A 401 is swallowed and the stored token left unchanged, so GetCurrentProfileAsync
            // still goes on to auth/me and the outcome is decided there.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return;
            }

            // Any other failing status throws HttpRequestException, which aborts
            // GetCurrentProfileAsync before auth/me is ever sent.
            response.EnsureSuccessStatusCode();
            // A body of JSON null yields a null session and becomes an exception here, so
            // SaveAsync is never called with null.
            var session = await response.Content.ReadFromJsonAsync<ProfileResponse>(ct)
                ?? throw new HttpRequestException("Пустой ответ при обновлении старой сессии.");
            // Called without the rememberSession argument that AuthenticateAsync passes, so
            // SaveAsync's own default applies to an upgraded session.
            await AuthTokenStore.SaveAsync(session);
        }

        /// <summary>
        /// Checks the stored session against auth/me and updates the cached profile; callers
        /// receive a profile or an exception, never null.
        /// </summary>
        public async Task<ProfileResponse> GetCurrentProfileAsync(
            CancellationToken cancellationToken = default)
        {
            // Runs before auth/me so a legacy token is exchanged and saved first; if the upgrade
            // throws, auth/me is not requested.
            await UpgradeLegacySessionIfNeededAsync(cancellationToken);

            using HttpResponseMessage response =
                await _httpClient.GetAsync("auth/me", cancellationToken);

            // The exception thrown for 401 leaves HttpRequestException.StatusCode unset, whereas
            // the general failure branch below fills it in, so the two cases can be told apart by
            // that property.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Не удаляем токен здесь — решение о входе принимается в LoadingPage,
                // чтобы мелькающие 401 не выкидывали пользователя на экран входа.
                throw new HttpRequestException(
                    "Сервер отклонил проверку профиля (401). Сессия сохранена.");
            }

            // For example a 503 becomes an HttpRequestException whose message ends in "HTTP 503."
            // and whose StatusCode is ServiceUnavailable; the response body is not read.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    "Не удалось проверить сеанс: " +
                    $"HTTP {(int)response.StatusCode}.",
                    null,
                    response.StatusCode);
            }

            // ReadFromJsonAsync without options uses the web defaults, so camelCase and PascalCase
            // property names both bind.
            var profile = await response.Content.ReadFromJsonAsync<ProfileResponse>(cancellationToken);
            // Only a literal JSON null body reaches this branch; an empty or malformed body
            // already threw JsonException from the read above.
            if (profile == null)
            {
                throw new HttpRequestException("API вернул пустой профиль пользователя.");
            }

            // The stored profile changes only after the server accepted the session, so every
            // failure path leaves both profile and tokens as they were.
            await AuthTokenStore.UpdateProfileAsync(profile);
            return profile;
        }

        /// <summary>
        /// Goes through SendSiteAdminAsync and EnsureSiteSuccessAsync, so a 401 or 403 surfaces as
        /// UnauthorizedAccessException; a JSON null body yields a default-constructed policy
        /// instead of null.
        /// </summary>
        public async Task<SiteCdekPolicyModel> GetSiteCdekPolicyAsync()
        {
            using HttpResponseMessage response =
                await SendSiteAdminAsync(HttpMethod.Get, "site/admin/cdek/policy");
            // Must run before the body is read: on a failing status it throws, so an error page is
            // never parsed as a policy.
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<SiteCdekPolicyModel>()
                ?? new SiteCdekPolicyModel();
        }

        /// <summary>
        /// The whole model is serialized with JsonContent's web defaults, null properties included,
        /// so the PUT sends every field rather than only edited ones; the response body is ignored.
        /// </summary>
        public async Task SaveSiteCdekPolicyAsync(SiteCdekPolicyModel model)
        {
            using HttpResponseMessage response =
                await SendSiteAdminAsync(HttpMethod.Put, "site/admin/cdek/policy", model);
            await EnsureSiteSuccessAsync(response);
        }

        /// <summary>
        /// orderId goes into the path and input into the JSON body; nothing is read back, so
        /// success means only that the status was 2xx.
        /// </summary>
        public async Task ConfirmSiteCdekInvoiceAsync(
            long orderId,
            SiteCdekInvoiceConfirmation input)
        {
            using HttpResponseMessage response = await SendSiteAdminAsync(
                HttpMethod.Post,
                $"transport/cdek/shipments/{orderId}/confirm-invoice",
                input);
            await EnsureSiteSuccessAsync(response);
        }

        /// <summary>
        /// Same request shape and error mapping as the invoice confirmation, aimed at the payment
        /// endpoint for the same shipment id.
        /// </summary>
        public async Task ConfirmSiteCdekPaymentAsync(
            long orderId,
            SiteCdekPaymentConfirmation input)
        {
            using HttpResponseMessage response = await SendSiteAdminAsync(
                HttpMethod.Post,
                $"transport/cdek/shipments/{orderId}/confirm-payment",
                input);
            await EnsureSiteSuccessAsync(response);
        }

        /// <summary>
        /// A JSON null body becomes an empty list, so callers can enumerate the result without a
        /// null check.
        /// </summary>
        public async Task<List<SiteCdekShipmentModel>> GetSiteCdekShipmentsAsync()
        {
            using HttpResponseMessage response =
                await SendSiteAdminAsync(HttpMethod.Get, "transport/cdek/shipments");
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<SiteCdekShipmentModel>>()
                ?? new List<SiteCdekShipmentModel>();
        }

        /// <summary>
        /// Uses the client directly rather than SendSiteAdminAsync but still routes errors through
        /// EnsureSiteSuccessAsync. The city is escaped, so spaces become %20 and Cyrillic letters
        /// become percent-encoded UTF-8 bytes; a null city throws ArgumentNullException before any
        /// request.
        /// </summary>
        public async Task<List<CdekCityOption>> FindTransportCdekCitiesAsync(string city)
        {
            using HttpResponseMessage result = await _httpClient.GetAsync(
                "transport/cdek/cities?city=" + Uri.EscapeDataString(city));
            await EnsureSiteSuccessAsync(result);
            // The collection expression gives an empty list when the body is JSON null.
            return await result.Content.ReadFromJsonAsync<List<CdekCityOption>>() ?? [];
        }

        /// <summary>
        /// cityCode is an int and is formatted straight into the query without escaping, e.g. 44
        /// gives "transport/cdek/points?cityCode=44".
        /// </summary>
        public async Task<List<CdekPointOption>> GetTransportCdekPointsAsync(int cityCode)
        {
            using HttpResponseMessage result = await _httpClient.GetAsync(
                $"transport/cdek/points?cityCode={cityCode}");
            await EnsureSiteSuccessAsync(result);
            return await result.Content.ReadFromJsonAsync<List<CdekPointOption>>() ?? [];
        }

        /// <summary>
        /// A null quote is treated as an error rather than replaced with a default, so callers
        /// always get a quote or an exception.
        /// </summary>
        public async Task<TransportCdekQuoteModel> PreviewTransportCdekAsync(
            TransportCdekPreviewModel input)
        {
            using HttpResponseMessage result =
                await _httpClient.PostAsJsonAsync("transport/cdek/preview", input);
            await EnsureSiteSuccessAsync(result);
            return await result.Content.ReadFromJsonAsync<TransportCdekQuoteModel>()
                ?? throw new InvalidOperationException("СДЭК не вернул расчёт доставки.");
        }

        /// <summary>
        /// Only the status matters here; a 2xx with any body counts as success and nothing is
        /// returned.
        /// </summary>
        public async Task PrepareTransportCdekAsync(TransportCdekPrepareModel input)
        {
            using HttpResponseMessage result =
                await _httpClient.PostAsJsonAsync("transport/cdek/prepare", input);
            await EnsureSiteSuccessAsync(result);
        }

        /// <summary>
        /// A 404 means no linked order and returns null; it is checked before
        /// EnsureSiteSuccessAsync, which would otherwise throw HttpRequestException for it.
        /// </summary>
        public async Task<TransportCdekLinkedOrderModel?> GetTransportCdekOrderAsync(long id)
        {
            using HttpResponseMessage result =
                await _httpClient.GetAsync($"transport/cdek/order/{id}");
            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            await EnsureSiteSuccessAsync(result);
            // Can still return null when the server answers 2xx with a JSON null body.
            return await result.Content.ReadFromJsonAsync<TransportCdekLinkedOrderModel>();
        }

        /// <summary>
        /// Admin-only list read through SendSiteAdminAsync; a JSON null body becomes an empty list.
        /// </summary>
        public async Task<List<SiteCdekBoxModel>> GetSiteCdekBoxesAsync()
        {
            using HttpResponseMessage response =
                await SendSiteAdminAsync(HttpMethod.Get, "site/admin/cdek-boxes");
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<SiteCdekBoxModel>>()
                ?? new List<SiteCdekBoxModel>();
        }

        /// <summary>
        /// A null id sends a POST to the collection path; a value sends a PUT to the item path,
        /// e.g. id 7 gives PUT "site/admin/cdek-boxes/7". The response body is ignored either way.
        /// </summary>
        public async Task SaveSiteCdekBoxAsync(long? id, SiteCdekBoxSaveModel model)
        {
            using HttpResponseMessage response = id is null
                ? await SendSiteAdminAsync(HttpMethod.Post, "site/admin/cdek-boxes", model)
                : await SendSiteAdminAsync(HttpMethod.Put, $"site/admin/cdek-boxes/{id.Value}", model);
            await EnsureSiteSuccessAsync(response);
        }

        /// <summary>
        /// A 404 returns null, other failures throw through EnsureSiteSuccessAsync, and a success
        /// buffers the whole file into memory.
        /// </summary>
        public async Task<ApiFileResult?> GetCdekPackingSchemeAsync(long orderId)
        {
            using HttpResponseMessage response =
                await _httpClient.GetAsync($"transport/cdek/packing-scheme/{orderId}");
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            await EnsureSiteSuccessAsync(response);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            // The name comes from FileNameStar (the encoded form, already decoded by the header
            // parser), then the plain FileName, then packing-{orderId}.pdf, e.g. orderId 42 gives
            // packing-42.pdf.
            string name = response.Content.Headers.ContentDisposition?.FileNameStar
                ?? response.Content.Headers.ContentDisposition?.FileName
                ?? $"packing-{orderId}.pdf";
            // Trim('"') removes the quotes a quoted FileName keeps, so a header value
            // "\"scheme.pdf\"" becomes scheme.pdf.
            return new ApiFileResult
            {
                FileName = name.Trim('"'),
                Bytes = bytes,
            };
        }

        /// <summary>
        /// Posts the credentials; every non-2xx status, wrong credentials and server errors alike,
        /// returns null, so the caller cannot tell them apart, while network failures and
        /// cancellation still throw.
        /// </summary>
        public async Task<ProfileResponse?> AuthenticateAsync(
            string login,
            string password,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "auth/login",
                new LoginRequest
                {
                    login = login,
                    password = password
                },
                cancellationToken);

            // The body of a failed login is never read, so any server message about the failure is
            // dropped.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var profile = await response.Content.ReadFromJsonAsync<ProfileResponse>(cancellationToken);
            // The session is stored only when a profile was parsed; a JSON null body returns null
            // and saves nothing.
            if (profile != null)
            {
                await AuthTokenStore.SaveAsync(profile, rememberSession: true);
            }
            return profile;
        }

        /// <summary>
        /// Serialized with WorkforceJson, so the body keeps the model's declared property casing;
        /// ReadWorkforceResultAsync then returns the parsed result or throws
        /// InvalidOperationException on a failing status.
        /// </summary>
        public async Task<EmployeeOperationResultModel> ChangeEmployeeAccessModeAsync(
            long employeeId,
            ChangeEmployeeAccessModeModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                $"employees/{employeeId}/access-mode",
                model,
                WorkforceJson,
                cancellationToken);

            // A 2xx with a JSON null body yields a new EmployeeOperationResultModel through the
            // helper's new() fallback.
            return await ReadWorkforceResultAsync<EmployeeOperationResultModel>(
                response,
                cancellationToken);
        }

        /// <summary>
        /// mode is always sent, category and name only when non-empty; e.g. mode "a", category
        /// null, name "b c" gives "sklad/reading?mode=a&amp;name=b%20c".
        /// </summary>
        public async Task<List<SkladRashodnikovModel>> GetSkladAsync(
            string mode,
            string? category,
            string? name)
        {
            var url = $"sklad/reading?mode={Uri.EscapeDataString(mode)}";
            // IsNullOrEmpty rather than IsNullOrWhiteSpace: a value of only spaces is still sent,
            // escaped as %20, and values are not trimmed.
            if (!string.IsNullOrEmpty(category)) url += $"&category={Uri.EscapeDataString(category)}";
            if (!string.IsNullOrEmpty(name)) url += $"&name={Uri.EscapeDataString(name)}";

            // GetFromJsonAsync throws HttpRequestException on a non-2xx status; only a JSON null
            // body falls back to the empty list.
            return await _httpClient.GetFromJsonAsync<List<SkladRashodnikovModel>>(url.ToString())
                   ?? new List<SkladRashodnikovModel>();
        }












        // Пополнение
        public async Task<bool> ReplenishSkladAsync(string mode, string naim, string categ, int kolv, int cost, string metr)
        {
            // The positional parameters map onto SkladModel fields here (naim to name, categ to
            // category, kolv to quantity, metr to metrica); naim, categ and metr are all strings
            // and kolv and cost both ints, so swapped arguments compile but send the wrong data.
            var skladData = new SkladModel
            {
                name = naim,
                category = categ,
                quantity = kolv,
                cost = cost,
                metrica = metr,
            };

            // mode travels in the query string while the item travels in the JSON body.
            var url = $"sklad/replenish?mode={Uri.EscapeDataString(mode)}";
            // The whole send sits in the try, so network failures, timeouts and cancellation
            // return false after logging, exactly like an HTTP error; the bool carries no reason.
            try
            {
                var response = await _httpClient.PostAsJsonAsync(url, skladData);
                if (response.IsSuccessStatusCode)
                {
                    // Console output is the only place the status or server text is recorded.
                    Console.WriteLine($"Пополнение успешно! Статус: {response.StatusCode}");
                    return true;
                }
                else
                {
                    var statusCode = response.StatusCode;
                    // On failure the body is read only to be logged alongside the status code.
                    var content = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Ошибка: {statusCode} - {content}");
                    return false;
                }
            }
            catch (Exception error)
            {
                // The exception is logged by message only and then swallowed.
                Console.WriteLine($"Произошла ошибка: {error.Message}");
                return false;
            }
        }

        // Уменьшение

        public async Task<bool> MinusSkladAsync(long Id, string kolv, string mode)
        {
            // The anonymous object is serialized with the web defaults, so its properties go out
            // as "id" and "kol"; kolv is passed on as a string, not converted to a number.
            var minusSkladData = new
            {
                Id = Id,
                Kol = kolv
            };

            var url = $"sklad/correct?mode={Uri.EscapeDataString(mode)}";
            // Unlike ReplenishSkladAsync there is no try/catch: network errors and timeouts
            // propagate as exceptions, while HTTP errors return false.
            var response = await _httpClient.PostAsJsonAsync(url, minusSkladData);

            if (response.IsSuccessStatusCode)
            {
                Console.WriteLine($"Уменьшение успешно! Статус: {response.StatusCode}");
                return true;
            }
            else
            {
                var statusCode = response.StatusCode;
                // The body is read only for the console log line.
                var content = await response.Content.ReadAsStringAsync();
                Console.WriteLine($"Ошибка: {statusCode} - {content}");
                return false;
            }
        }

        // Чтение списка свечей
        public async Task<SostavAnswer> GetSkladSostavAsync(string mode)
        {
            // A non-2xx status throws HttpRequestException from GetFromJsonAsync; a JSON null body
            // becomes a new SostavAnswer.
            var url = $"sostav/reading?mode={Uri.EscapeDataString(mode)}";
            var sostav = await _httpClient.GetFromJsonAsync<SostavAnswer>(url.ToString());
            return sostav ?? new SostavAnswer();
        }

        // ЧТЕНИЕ ТОВАРОВ СВЕЧЕЙ
        public async Task<List<TovariModel>> GetTovariPoCategoriiAsync(string mode, long idcategory)
        {
            // idcategory is always included, so 0 is sent as idcategory=0 rather than being left
            // out.
            var url = $"sostav/readingtovari?mode={Uri.EscapeDataString(mode)}&idcategory={idcategory}";
            var tovari = await _httpClient.GetFromJsonAsync<List<TovariModel>>(url.ToString());
            return tovari ?? new List<TovariModel>();
        }



        // Сохранение состава свечи
        public async Task<bool> SaveCandleAsync(List<SostavModel> items, string mode, string nameCandle, int kolvoCandle, long idcategory, long idsvechi)
        {
            // A null or empty list returns false with no request, so no candle is ever sent
            // without components.
            if (items == null || !items.Any()) return false;

            try
            {
                // mode and kolvocandle are always present; name, idcategory and idtovara are added
                // only when they carry a value.
                var parameters = new List<string>
                {
                    $"mode={Uri.EscapeDataString(mode)}",
                    $"kolvocandle={kolvoCandle}"
                };

                // A blank name is left out; any other name is escaped as given, without trimming.
                if (!string.IsNullOrWhiteSpace(nameCandle))
                {
                    parameters.Add($"name={Uri.EscapeDataString(nameCandle)}");
                }

                if (idcategory > 0)
                {
                    parameters.Add($"idcategory={idcategory}");
                }

                if (idsvechi > 0)
                {
                    // idsvechi travels under the query name idtovara, and only when positive.
                    parameters.Add($"idtovara={idsvechi}");
                }

                // Example: mode "m", kolvoCandle 3, blank name, idcategory 0, idsvechi 12 give
                // "sostav/addcandle?mode=m&kolvocandle=3&idtovara=12".
                var url = $"sostav/addcandle?{string.Join("&", parameters)}";
                // JsonSerializer.Serialize without options uses the plain defaults, not the web
                // defaults PostAsJsonAsync applies elsewhere, so property names in this body keep
                // their declared casing.
                var jsonString = System.Text.Json.JsonSerializer.Serialize(items);
                var requestContent = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

                // Only the status is checked and the body is never read; any exception, network
                // failures included, falls to the catch and yields false.
                var response = await _httpClient.PostAsync(url, requestContent);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        // Чтение категорий свечей !!!
        public async Task<List<CategoriesModel>> GetAllCategoriesAsync(string mode)
        {
            // A non-2xx status throws from GetFromJsonAsync; only a JSON null body becomes an
            // empty list.
            var url = $"price/readingcategories?mode={Uri.EscapeDataString(mode)}";
            var categorii = await _httpClient.GetFromJsonAsync<List<CategoriesModel>>(url.ToString());
            return categorii ?? new List<CategoriesModel>();
        }

        // Получение прайса!!!!!
        public async Task<List<PriceDTO>> GetPriceAsync(string mode, long category, string name)
        {
            // mode is always the first query value; the category and name filters are appended
            // after it.
            var url = $"price/reading?mode={Uri.EscapeDataString(mode)}";

            // category 0 means no category filter; any other value, negatives included, is sent.
            if (category != 0)
                url += $"&category={category}";

            // name is trimmed before escaping, so "  wax " becomes name=wax, and a whitespace-only
            // name is omitted.
            if (!string.IsNullOrWhiteSpace(name))
                url += $"&name={Uri.EscapeDataString(name.Trim())}";

            var prices = await _httpClient.GetFromJsonAsync<List<PriceDTO>>(url);
            return prices ?? new List<PriceDTO>();
        }

        // Чтение для изменений
        public async Task<TovariDTO?> GetOneProduct(long id)
        {
            // mode is read from the "UserMode" preference rather than passed in; when the
            // preference is unset the query carries an empty mode=.
            string mode = Preferences.Get("UserMode", "");
            string url = $"tovari/readingproduct?id={id}&mode={Uri.EscapeDataString(mode)}";

            // A JSON null body yields a new TovariDTO, so callers get an empty object rather than
            // null; a non-2xx status throws HttpRequestException.
            var product = await _httpClient.GetFromJsonAsync<TovariDTO?>(url);
            return product ?? new TovariDTO();
        }


        // Изменение прайса
        public async Task<bool> UpdateProduct(ProductUpdateModel model)
        {
            try
            {
                // Disposing the multipart content also disposes every part added to it below, the
                // photo parts included.
                using var content = new MultipartFormDataContent();

                // Id and mode are sent on every update; every other field is sent only when its
                // name appears in ChangedFields, so an unchanged field is absent from the form
                // entirely.
                AddFormValue(content, "Id", model.Id.ToString());
                AddFormValue(content, "mode", model.mode);

                // Numeric values use InvariantCulture so the decimal separator is always '.', e.g.
                // 12.5 becomes "12.5" even where the current culture would write "12,5". A listed
                // field whose value is null still goes out, as an empty string via AddFormValue.
                if (model.ChangedFields.Contains("CategoryId"))
                    AddFormValue(content, "CategoryId", model.CategoryId?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("Articul"))
                    AddFormValue(content, "Articul", model.Articul);
                if (model.ChangedFields.Contains("Name"))
                    AddFormValue(content, "Name", model.Name);
                if (model.ChangedFields.Contains("ShowCatalog"))
                    AddFormValue(content, "ShowCatalog", model.ShowCatalog?.ToString());
                if (model.ChangedFields.Contains("Status"))
                    AddFormValue(content, "Status", model.Status);
                if (model.ChangedFields.Contains("Description"))
                    AddFormValue(content, "Description", model.Description);
                if (model.ChangedFields.Contains("Barcode"))
                    AddFormValue(content, "Barcode", model.Barcode);
                if (model.ChangedFields.Contains("OzonBarcode"))
                    AddFormValue(content, "OzonBarcode", model.OzonBarcode);
                if (model.ChangedFields.Contains("Slug"))
                    AddFormValue(content, "Slug", model.Slug);
                if (model.ChangedFields.Contains("SeoTitle"))
                    AddFormValue(content, "SeoTitle", model.SeoTitle);
                if (model.ChangedFields.Contains("SeoDescription"))
                    AddFormValue(content, "SeoDescription", model.SeoDescription);
                if (model.ChangedFields.Contains("Aroma"))
                    AddFormValue(content, "Aroma", model.Aroma);
                if (model.ChangedFields.Contains("AromaDescription"))
                    AddFormValue(content, "AromaDescription", model.AromaDescription);
                if (model.ChangedFields.Contains("Composition"))
                    AddFormValue(content, "Composition", model.Composition);
                if (model.ChangedFields.Contains("WickType"))
                    AddFormValue(content, "WickType", model.WickType);
                // Weight, size and volume fields follow the same pattern: present only when listed
                // in ChangedFields and formatted with the invariant culture.
                if (model.ChangedFields.Contains("WeightGrams"))
                    AddFormValue(content, "WeightGrams", model.WeightGrams?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("PackageWidthCm"))
                    AddFormValue(content, "PackageWidthCm", model.PackageWidthCm?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("PackageHeightCm"))
                    AddFormValue(content, "PackageHeightCm", model.PackageHeightCm?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("PackageLengthCm"))
                    AddFormValue(content, "PackageLengthCm", model.PackageLengthCm?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("PackageWeightGrams"))
                    AddFormValue(content, "PackageWeightGrams", model.PackageWeightGrams?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("VolumeMl"))
                    AddFormValue(content, "VolumeMl", model.VolumeMl?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("BurnTimeHours"))
                    AddFormValue(content, "BurnTimeHours", model.BurnTimeHours?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("Dimensions"))
                    AddFormValue(content, "Dimensions", model.Dimensions);
                if (model.ChangedFields.Contains("ContainerMaterial"))
                    AddFormValue(content, "ContainerMaterial", model.ContainerMaterial);
                if (model.ChangedFields.Contains("SafetyInstructions"))
                    AddFormValue(content, "SafetyInstructions", model.SafetyInstructions);
                if (model.ChangedFields.Contains("PackageContents"))
                    AddFormValue(content, "PackageContents", model.PackageContents);
                // The price fields follow the same rule, so only the edited ones reach the server.
                if (model.ChangedFields.Contains("Retail"))
                    AddFormValue(content, "Retail", model.Retail?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("Marketplace"))
                    AddFormValue(content, "Marketplace", model.Marketplace?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("Wholesale"))
                    AddFormValue(content, "Wholesale", model.Wholesale?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (model.ChangedFields.Contains("Website"))
                    AddFormValue(content, "Website", model.Website?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The gallery JSON and photo files are sent only when GalleryJson is set; when it
                // is null no photo part goes out even if PhotoFiles holds entries.
                if (model.GalleryJson != null)
                {
                    AddFormValue(content, "GalleryJson", model.GalleryJson);
                    foreach (var photo in model.PhotoFiles)
                    {
                        // Each part's content type comes from photo.ContentType when it parses; an
                        // empty or malformed value falls back to application/octet-stream.
                        var photoContent = new ByteArrayContent(photo.Bytes);
                        if (System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(photo.ContentType, out var contentType))
                            photoContent.Headers.ContentType = contentType;
                        else
                            photoContent.Headers.ContentType = new("application/octet-stream");
                        // Every photo shares the part name PhotoFiles, so they arrive as one
                        // repeated field, each with its own file name.
                        content.Add(photoContent, "PhotoFiles", photo.FileName);
                    }
                }

                // Only the status is checked; the response body is never read.
                using var response = await _httpClient.PostAsync("tovari/updateproduct", content);

                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Any exception, whether building the form, reading a photo or sending, returns
                // false with no logging, so the caller gets no detail.
                return false;
            }
        }

        /// <summary>
        /// A null value becomes an empty string, so once called the part is always present; text is
        /// encoded as UTF-8.
        /// </summary>
        private static void AddFormValue(
            MultipartFormDataContent content,
            string name,
            string? value)
        {
            content.Add(new StringContent(value ?? string.Empty, Encoding.UTF8), name);
        }

        // 1. Печать акта (Генератор)
        public async Task<ApiFileResult?> GenerateDocumentAsync(object request)
        {
            // Non-2xx statuses and exceptions both return null; only exceptions are written to the
            // console.
            try
            {
                var response = await _httpClient.PostAsJsonAsync("documents/generate", request);

                if (!response.IsSuccessStatusCode)
                    return null;

                byte[] bytes = await response.Content.ReadAsByteArrayAsync();

                // The fallback name uses a GUID in "N" format, 32 hex digits with no hyphens, so
                // repeated fallbacks get distinct names of the form document_<32 hex digits>.pdf.
                var fileName =
                    response.Content.Headers.ContentDisposition?.FileNameStar ??
                    response.Content.Headers.ContentDisposition?.FileName ??
                    $"document_{Guid.NewGuid():N}.pdf";

                // Strips the quotes a quoted FileName keeps; the GUID fallback has none, so it is
                // unchanged.
                fileName = fileName.Trim('"');

                return new ApiFileResult
                {
                    FileName = fileName,
                    Bytes = bytes
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("API ERROR: " + ex.Message);
                return null;
            }
        }

        // Печать этикетки товара: {type, id, mode}
        public Task<ApiFileResult?> GenerateDocumentAsync(string type, long id, string mode)
            => GenerateDocumentAsync(new { type, id, mode });


        // Чтение Склады и категории

        public async Task<SkladyCategoriiDTO> GetCategoriesSkladyAsync(string mode)
        {
            // A non-2xx status throws HttpRequestException from GetFromJsonAsync; a JSON null body
            // becomes a new SkladyCategoriiDTO.
            var url = $"skladsvech/skladyandcategorii?mode={Uri.EscapeDataString(mode)}";
            var categorii = await _httpClient.GetFromJsonAsync<SkladyCategoriiDTO>(url.ToString());
            return categorii ?? new SkladyCategoriiDTO();
        }

        // Чтение остатков
        public async Task<List<OstatkiDto>> GetSkladSvechAsync(string mode, long sklad, long category)
        {
            // mode is always sent; the sklad and category filters are appended only when set.
            var url = $"skladsvech/readingostatki?mode={Uri.EscapeDataString(mode)}";
            // 0 means no filter for either value, e.g. sklad 3 and category 0 add only
            // "&idsklada=3".
            if (sklad != 0) url += $"&idsklada={sklad}";
            if (category != 0) url += $"&category_id={category}";
            var tovari = await _httpClient.GetFromJsonAsync<List<OstatkiDto>>(url);
            return tovari ?? new List<OstatkiDto>();
        }

        /// <summary>
        /// Returns true on success and throws on every failure, so false is never returned.
        /// </summary>
        public async Task<bool> SpisanieAsync(string mode, long ostatokId, int quantity)
        {
            // Both checks run before any request, so a non-positive id or quantity throws
            // ArgumentException and nothing is sent.
            if (ostatokId <= 0) throw new ArgumentException("Укажите корректное количество для списания.");
            if (quantity <= 0) throw new ArgumentException("Укажите корректное количество для списания.");

            using var response = await _httpClient.PostAsJsonAsync(
                "skladsvech/spisanies",
                new SpisanieRequest { Mode = mode, OstatokId = ostatokId, Quantity = quantity });

            if (response.IsSuccessStatusCode) return true;

            // The body is read only to build the error message.
            var content = await response.Content.ReadAsStringAsync();
            // Each status maps to a fixed message except 400, where a plain-text body becomes the
            // message: a body "\"Not enough stock\"" gives Not enough stock, while a blank body or
            // one starting with '{' gives the generic rejection text. Any other status yields the
            // server-error text with its code, e.g. 500.
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Авторизация завершилась. Повторно войдите в приложение.",
                HttpStatusCode.Forbidden => "Недостаточно прав для списания товара.",
                HttpStatusCode.BadRequest => string.IsNullOrWhiteSpace(content) || content.TrimStart().StartsWith("{")
                    ? "Списание отклонено сервером. Обновите остатки и попробуйте снова."
                    : content.Trim().Trim('"'),
                HttpStatusCode.NotFound => "Остаток не найден. Обновите список товаров.",
                _ => $"Ошибка сервера при списании: {(int)response.StatusCode}.",
            };
            // Server may return a large HTML page; keep exception text readable.
            if (message.Length > 300) message = message[..300];
            // Every failing status ends here as InvalidOperationException, not
            // HttpRequestException, so callers catch a single exception type.
            throw new InvalidOperationException(message);
        }

        public async Task<List<SkladyNamesModel>> SkladySvechReading()
        {
            // mode comes from the "UserMode" preference, as in GetOneProduct, so an unset
            // preference sends an empty mode.
            var mode = Preferences.Get("UserMode", "");
            var url = $"prodazi/skladynames?mode={Uri.EscapeDataString(mode)}";
            var skladi = await _httpClient.GetFromJsonAsync<List<SkladyNamesModel>>(url.ToString());
            return skladi ?? new List<SkladyNamesModel>();
        }

        public async Task<List<SkladyNamesModel>> ActiveSkladySvechReading()
        {
            // Same as SkladySvechReading but against the endpoint for active entries only.
            var mode = Preferences.Get("UserMode", "");
            var url = $"prodazi/skladynamesactive?mode={Uri.EscapeDataString(mode)}";
            var skladi = await _httpClient.GetFromJsonAsync<List<SkladyNamesModel>>(url.ToString());
            return skladi ?? new List<SkladyNamesModel>();
        }

        public async Task<List<ProdaziDTO>> GetProdaziAsync(ProdaziRequest request)
        {
            // The response is not disposed here; only its status and JSON body are used.
            var response = await _httpClient.PostAsJsonAsync("prodazi/readingprod", request);

            // A non-2xx status returns an empty list rather than throwing, so a server error looks
            // the same as no results; network errors still throw.
            if (!response.IsSuccessStatusCode)
                return new List<ProdaziDTO>();

            return await response.Content.ReadFromJsonAsync<List<ProdaziDTO>>()
                   ?? new List<ProdaziDTO>();
        }

        public async Task<SaleDetailResponseDTO?> ReadingDetailProd(string nomber, string mode)
        {
            // Both values are escaped, so characters such as '/', '&' or spaces in the number
            // cannot break the query.
            var encodedNomber = Uri.EscapeDataString(nomber);
            var encodedMode = Uri.EscapeDataString(mode);
            var url = $"prodazi/readingdetail?nomber={encodedNomber}&mode={encodedMode}";
            var response = await _httpClient.GetFromJsonAsync<SaleDetailResponseDTO>(url.ToString());
            // A non-2xx status throws from GetFromJsonAsync; a JSON null body becomes a new empty
            // SaleDetailResponseDTO.
            return response ?? new SaleDetailResponseDTO();
        }

        public async Task<List<OstatkiForProd>?> ReadingOstatkiForProd(long sklad, string mode)
        {
            // The null-coalescing fallback means this method returns an empty list rather than
            // null even though its return type allows null.
            var url = $"prodazi/readingostatkiforprod?mode={Uri.EscapeDataString(mode)}&sklad={sklad}";
            var response = await _httpClient.GetFromJsonAsync<List<OstatkiForProd>>(url.ToString());
            return response ?? new List<OstatkiForProd>();
        }

        public async Task<bool> AddSaleAsync(RegistrationSaleRequest registrationSale)
        {
            // The interpolated string holds no placeholders, so the URL is always the same
            // literal.
            var url = $"prodazi/addsalerequest";
            try
            {
                // Network failures, timeouts and cancellation go to the catch and return false,
                // the same as an HTTP error.
                var response = await _httpClient.PostAsJsonAsync(url, registrationSale);
                if (response.IsSuccessStatusCode) return true;

                Console.WriteLine($"Ошибка {response.StatusCode}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка запроса: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same pattern as GetProdaziAsync: a failing status returns an empty list, a JSON null
        /// body also becomes an empty list.
        /// </summary>
        public async Task<List<ShipmentModelDTO>> GetOtgruzkiAsync(ShipmentRequest request)
        {
            var response = await _httpClient.PostAsJsonAsync("otgruzki/readingotgruz", request);
            if (!response.IsSuccessStatusCode)
                return new List<ShipmentModelDTO>();

            return await response.Content.ReadFromJsonAsync<List<ShipmentModelDTO>>()
                   ?? new List<ShipmentModelDTO>();
        }

        public async Task<ShipmentDetailResponseDTO?> ReadingDetailOtgr(
            string nomber,
            string mode,
            CancellationToken cancellationToken = default)
        {
            // Both values are escaped before the query is assembled, so the number may contain any
            // characters.
            var encodedNomber = Uri.EscapeDataString(nomber);
            var encodedMode = Uri.EscapeDataString(mode);

            var url = $"otgruzki/readingdetail?nomber={encodedNomber}&mode={encodedMode}";

            // The caller's token is passed through, so the read can be cancelled; a non-2xx status
            // throws HttpRequestException.
            var response = await _httpClient.GetFromJsonAsync<ShipmentDetailResponseDTO>(
                url,
                cancellationToken);

            return response ?? new ShipmentDetailResponseDTO();
        }

        /// <summary>
        /// Has three outcomes: null for a failing status, a non-PDF answer or any exception; an
        /// ApiFileResult with empty name and bytes for 204; the PDF otherwise. Callers tell the 204
        /// case from a real file by the zero-length Bytes.
        /// </summary>
        public async Task<ApiFileResult?> AddShipmentAsync(RegistrationShipmentRequest registrationShipment)
        {
            try
            {
                var url = "otgruzki/addshipment";

                using var response = await _httpClient.PostAsJsonAsync(url, registrationShipment);

                // The failure is logged with its numeric status and raw body, then reported as
                // null.
                if (!response.IsSuccessStatusCode)
                {
                    var errorJson = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Ошибка отгрузки {(int)response.StatusCode}: {errorJson}");
                    return null;
                }

                // 204 is a success status, so it passed the check above; it is handled before the
                // content-type check, which would otherwise reject the empty response as not a
                // PDF.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    // Черновик сохранён без подчеркнутых строк. PDF не требуется,
                    // но клиент обязан прекратить ожидание ответа.
                    return new ApiFileResult
                    {
                        FileName = string.Empty,
                        Bytes = Array.Empty<byte>(),
                    };
                }

                // MediaType is null when the response has no Content-Type header, which fails the
                // comparison below and returns null.
                var mediaType = response.Content.Headers.ContentType?.MediaType;

                // Case-insensitive match on the bare media type; parameters such as charset are
                // not part of MediaType and do not affect it.
                if (!string.Equals(mediaType, "application/pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var invalidContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"API вернул не PDF: {mediaType}. {invalidContent}");
                    return null;
                }

                byte[] bytes = await response.Content.ReadAsByteArrayAsync();

                // Fallback name is act_ followed by a 32-hex-digit GUID and .pdf.
                var fileName =
                    response.Content.Headers.ContentDisposition?.FileNameStar ??
                    response.Content.Headers.ContentDisposition?.FileName ??
                    $"act_{Guid.NewGuid():N}.pdf";

                fileName = fileName.Trim('"');

                return new ApiFileResult
                {
                    FileName = fileName,
                    Bytes = bytes
                };
            }
            catch (Exception ex)
            {
                // Logs the full exception text, stack trace included, not just Message as
                // GenerateDocumentAsync does.
                Console.WriteLine("API ERROR: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Both query values are escaped; ResponseHeadersRead returns once headers arrive, and the
        /// body is read in ReadShipmentFileAsync while the response is still alive, since the using
        /// disposes it only after that await completes.
        /// </summary>
        public async Task<ApiFileResult> GenerateShipmentActAsync(
            string mode,
            string number,
            CancellationToken cancellationToken = default)
        {
            string relativeUrl =
                "otgruzki/generate-act" +
                $"?mode={Uri.EscapeDataString(mode)}" +
                $"&number={Uri.EscapeDataString(number)}";
            using HttpResponseMessage response = await _httpClient.GetAsync(
                relativeUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            return await ReadShipmentFileAsync(response, cancellationToken);
        }

        /// <summary>
        /// The picked file is streamed as the "file" part under the fixed name
        /// signed-shipment-act.pdf with type application/pdf, whatever the file actually contains.
        /// </summary>
        public async Task<ShipmentDocumentOperationResult> UploadSignedShipmentActAsync(
            string mode,
            string number,
            FileResult file,
            CancellationToken cancellationToken = default)
        {
            // The file stream stays open until the method ends, after the upload has been sent,
            // and is then closed by await using.
            await using var fileStream = await file.OpenReadAsync();

            using var form = new MultipartFormDataContent();
            using var content = new StreamContent(fileStream);

            content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");

            form.Add(new StringContent(mode), "mode");
            form.Add(new StringContent(number), "number");
            form.Add(content, "file", "signed-shipment-act.pdf");

            using var response = await _httpClient.PostAsync(
                "otgruzki/upload-signed-act",
                form,
                cancellationToken);

            // The body is read as an operation result whatever the status; when it parses, it is
            // returned exactly as the server sent it, Success flag included.
            var operationResult = await TryReadShipmentOperationResultAsync(
                response,
                cancellationToken);

            if (operationResult is not null)
            {
                return operationResult;
            }

            // Used when the body is empty or not JSON: Success follows the status, and the message
            // is either the fixed success text or the status text, e.g. 413 gives "Сервер вернул
            // ошибку 413.".
            return new ShipmentDocumentOperationResult
            {
                Success = response.IsSuccessStatusCode,
                Message = response.IsSuccessStatusCode
                    ? "Подписанный акт загружен."
                    : $"Сервер вернул ошибку {(int)response.StatusCode}.",
            };
        }

        /// <summary>
        /// Same flow as GenerateShipmentActAsync against the signed-act endpoint, with the same
        /// escaping and streaming of headers first.
        /// </summary>
        public async Task<ApiFileResult> DownloadSignedShipmentActAsync(
            string mode,
            string number,
            CancellationToken cancellationToken = default)
        {
            string relativeUrl =
                "otgruzki/download-signed-act" +
                $"?mode={Uri.EscapeDataString(mode)}" +
                $"&number={Uri.EscapeDataString(number)}";

            using HttpResponseMessage response = await _httpClient.GetAsync(
                relativeUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            return await ReadShipmentFileAsync(response, cancellationToken);
        }

        /// <summary>
        /// Shared by both shipment downloads; throws InvalidOperationException on a failing status
        /// or an empty body, so a returned result always holds at least one byte.
        /// </summary>
        private static async Task<ApiFileResult> ReadShipmentFileAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The server's Message is preferred; when the body is not JSON or its Message is
                // null, the status text is used instead.
                var operationResult = await TryReadShipmentOperationResultAsync(
                    response,
                    cancellationToken);

                throw new InvalidOperationException(
                    operationResult?.Message ??
                    $"Сервер вернул ошибку {(int)response.StatusCode}.");
            }

            // The whole body is buffered into memory before the length check.
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);

            // A 2xx with zero bytes is treated as an error rather than returned as an empty file.
            if (bytes.Length == 0)
            {
                throw new InvalidOperationException("Сервер вернул пустой PDF.");
            }

            // FileNameStar is taken as is, FileName has its quotes trimmed, and the fallback is
            // "Акт.pdf"; the final Trim('"') also covers FileNameStar.
            var fileName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ??
                "Акт.pdf";

            return new ApiFileResult
            {
                Bytes = bytes,
                FileName = fileName.Trim('"'),
            };
        }

        /// <summary>
        /// The bare catch turns every failure into null: an empty body, non-JSON text, JSON that
        /// doesn't fit the model, and also cancellation of the token, which is swallowed rather
        /// than rethrown.
        /// </summary>
        private static async Task<ShipmentDocumentOperationResult?> TryReadShipmentOperationResultAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            try
            {
                return await response.Content.ReadFromJsonAsync<ShipmentDocumentOperationResult>(
                    cancellationToken);
            }
            catch
            {
                return null;
            }
        }








        // === Сверка комиссионера ===

        public async Task<List<CommissionContractChoiceModel>> GetCommissionContractsAsync(
            string mode,
            CancellationToken cancellationToken = default)
        {
            // A non-2xx status throws HttpRequestException from GetFromJsonAsync; a JSON null body
            // becomes an empty list.
            return await _httpClient.GetFromJsonAsync<List<CommissionContractChoiceModel>>(
                "commission-reconciliations/contracts?mode=" + Uri.EscapeDataString(mode),
                cancellationToken)
                ?? [];
        }

        public async Task<List<CommissionReconciliationListItemModel>> GetCommissionReconciliationsAsync(
            string mode,
            string? search = null,
            string? status = null,
            long? contractId = null,
            DateOnly? dateFrom = null,
            DateOnly? dateTo = null,
            CancellationToken cancellationToken = default)
        {
            // mode is always first; search and status are added only when not blank, trimmed and
            // escaped by AddCommissionQuery.
            var query = new List<string> { "mode=" + Uri.EscapeDataString(mode) };
            AddCommissionQuery(query, "search", search);
            AddCommissionQuery(query, "status", status);

            // The pattern `is > 0` is false for null, 0 and negatives, so only a positive contract
            // id filters.
            if (contractId is > 0)
            {
                query.Add($"contractId={contractId.Value}");
            }

            if (dateFrom is not null)
            {
                // The custom format writes a four-digit year and two-digit month and day, e.g.
                // month 3 day 5 gives "-03-05" after the year.
                query.Add($"dateFrom={dateFrom.Value:yyyy-MM-dd}");
            }

            if (dateTo is not null)
            {
                query.Add($"dateTo={dateTo.Value:yyyy-MM-dd}");
            }

            // Example: mode "m", status " open ", contractId 0 give
            // "commission-reconciliations/reading?mode=m&status=open".
            return await _httpClient.GetFromJsonAsync<List<CommissionReconciliationListItemModel>>(
                "commission-reconciliations/reading?" + string.Join("&", query),
                cancellationToken)
                ?? [];
        }

        /// <summary>
        /// A 404 returns null; every other failing status throws InvalidOperationException through
        /// EnsureCommissionSuccessAsync.
        /// </summary>
        public async Task<CommissionReconciliationDetailModel?> GetCommissionReconciliationAsync(
            string mode,
            long id,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                $"commission-reconciliations/detail?mode={Uri.EscapeDataString(mode)}&id={id}",
                cancellationToken);
            // Checked before EnsureCommissionSuccessAsync, which would otherwise throw for the
            // 404.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            await EnsureCommissionSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<CommissionReconciliationDetailModel>(
                cancellationToken);
        }

        /// <summary>
        /// A failing status throws with the server's message; a JSON null body also throws, so the
        /// caller always gets a detail model.
        /// </summary>
        public async Task<CommissionReconciliationDetailModel> PreviewCommissionReconciliationAsync(
            CommissionReconciliationPreviewRequestModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "commission-reconciliations/preview",
                model,
                cancellationToken);
            await EnsureCommissionSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<CommissionReconciliationDetailModel>(
                cancellationToken) ?? throw new InvalidOperationException(
                    "Сервер не вернул данные сверки.");
        }

        /// <summary>
        /// Failures throw from EnsureCommissionSuccessAsync before the body is read; the default
        /// success result is used only when the body deserializes to null.
        /// </summary>
        public async Task<CommissionReconciliationOperationResultModel> SaveCommissionReconciliationAsync(
            SaveCommissionReconciliationRequestModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "commission-reconciliations/save",
                model,
                cancellationToken);
            await EnsureCommissionSuccessAsync(response, cancellationToken);
            return await response.Content
                .ReadFromJsonAsync<CommissionReconciliationOperationResultModel>(cancellationToken)
                ?? new CommissionReconciliationOperationResultModel
                {
                    Success = true,
                    Message = "Черновик сохранён.",
                };
        }

        /// <summary>
        /// Same flow as the save call; only the endpoint and the fallback success message differ.
        /// </summary>
        public async Task<CommissionReconciliationOperationResultModel> CompleteCommissionReconciliationAsync(
            CompleteCommissionReconciliationRequestModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "commission-reconciliations/complete",
                model,
                cancellationToken);
            await EnsureCommissionSuccessAsync(response, cancellationToken);
            return await response.Content
                .ReadFromJsonAsync<CommissionReconciliationOperationResultModel>(cancellationToken)
                ?? new CommissionReconciliationOperationResultModel
                {
                    Success = true,
                    Message = "Сверка завершена.",
                };
        }

        /// <summary>
        /// mode and documentType are escaped while id is formatted directly;
        /// ReadCommissionFileAsync then checks the status and buffers the file.
        /// </summary>
        public async Task<ApiFileResult> GenerateCommissionReconciliationDocumentAsync(
            string mode,
            long id,
            string documentType,
            CancellationToken cancellationToken = default)
        {
            string url =
                $"commission-reconciliations/document?mode={Uri.EscapeDataString(mode)}" +
                $"&id={id}&documentType={Uri.EscapeDataString(documentType)}";
            using HttpResponseMessage response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            return await ReadCommissionFileAsync(response, cancellationToken);
        }

        /// <summary>
        /// Form field names here are capitalized (Mode, ReconciliationId, DocumentType, File),
        /// unlike the lowercase names in the shipment and contract uploads.
        /// </summary>
        public async Task<CommissionReconciliationOperationResultModel> UploadSignedCommissionDocumentAsync(
            string mode,
            long reconciliationId,
            string documentType,
            FileResult file,
            CancellationToken cancellationToken = default)
        {
            // The file stream must stay open until PostAsync finishes sending, which await using
            // guarantees by disposing it only when the method ends.
            await using Stream fileStream = await file.OpenReadAsync();
            using var content = new MultipartFormDataContent();
            using var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new("application/pdf");
            content.Add(new StringContent(mode), "Mode");
            // The id is formatted with InvariantCulture, so it is always plain digits.
            content.Add(new StringContent(reconciliationId.ToString(
                System.Globalization.CultureInfo.InvariantCulture)), "ReconciliationId");
            content.Add(new StringContent(documentType), "DocumentType");
            content.Add(fileContent, "File", "signed-document.pdf");

            using HttpResponseMessage response = await _httpClient.PostAsync(
                "commission-reconciliations/upload-signed",
                content,
                cancellationToken);
            // A failing status throws with the server's message before the body is parsed as a
            // result.
            await EnsureCommissionSuccessAsync(response, cancellationToken);
            return await response.Content
                .ReadFromJsonAsync<CommissionReconciliationOperationResultModel>(cancellationToken)
                ?? new CommissionReconciliationOperationResultModel
                {
                    Success = true,
                    Message = "Подписанный документ загружен.",
                };
        }

        /// <summary>
        /// Same pattern as the generate call, against the endpoint for the uploaded signed copy.
        /// </summary>
        public async Task<ApiFileResult> DownloadSignedCommissionDocumentAsync(
            string mode,
            long id,
            string documentType,
            CancellationToken cancellationToken = default)
        {
            string url =
                $"commission-reconciliations/download-signed?mode={Uri.EscapeDataString(mode)}" +
                $"&id={id}&documentType={Uri.EscapeDataString(documentType)}";
            using HttpResponseMessage response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            return await ReadCommissionFileAsync(response, cancellationToken);
        }

        /// <summary>
        /// The status is checked first; the length is not, so a 2xx with an empty body returns a
        /// zero-byte file.
        /// </summary>
        private static async Task<ApiFileResult> ReadCommissionFileAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            await EnsureCommissionSuccessAsync(response, cancellationToken);
            // FileNameStar is used as is, FileName has its quotes trimmed, and "Документ.pdf" is
            // the fallback.
            string fileName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ??
                "Документ.pdf";
            return new ApiFileResult
            {
                FileName = fileName,
                Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken),
            };
        }

        /// <summary>
        /// Builds the error text in a fixed order: message or Message, then the errors object, then
        /// title, then the raw body, and finally the status text when the body is blank.
        /// </summary>
        private static async Task EnsureCommissionSuccessAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // The whole body is read as text once, so it can be parsed as JSON and still used
            // verbatim if parsing fails.
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(content))
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(content);
                    // TryGetProperty is case-sensitive, so both spellings are checked and the
                    // lowercase one wins; a JSON null message gives "Ошибка сервера.".
                    if (document.RootElement.TryGetProperty("message", out var messageElement) ||
                        document.RootElement.TryGetProperty("Message", out messageElement))
                    {
                        // This throw and the ones below are InvalidOperationException, which the
                        // JsonException catch does not intercept, so they leave the method
                        // directly.
                        throw new InvalidOperationException(
                            messageElement.GetString() ?? "Ошибка сервера.");
                    }

                    // Handles the validation shape where errors is an object mapping each field to
                    // an array of messages.
                    if (document.RootElement.TryGetProperty("errors", out var errorsElement) &&
                        errorsElement.ValueKind == JsonValueKind.Object)
                    {
                        // Flattens all arrays, drops blanks and non-array values, and removes
                        // duplicates: {"errors":{"A":["x"],"B":["x","y"]}} gives "x" and "y"
                        // joined by a newline.
                        var messages = errorsElement.EnumerateObject()
                            .SelectMany(property => property.Value.ValueKind == JsonValueKind.Array
                                ? property.Value.EnumerateArray()
                                    .Select(item => item.GetString())
                                    .Where(item => !string.IsNullOrWhiteSpace(item))
                                    .Select(item => item!)
                                : [])
                            .Distinct()
                            .ToList();
                        // When every list is empty, control falls through to the title check.
                        if (messages.Count > 0)
                        {
                            throw new InvalidOperationException(
                                string.Join(Environment.NewLine, messages));
                        }
                    }

                    // title is only used when neither a message nor any validation error was
                    // found.
                    if (document.RootElement.TryGetProperty("title", out var titleElement) &&
                        !string.IsNullOrWhiteSpace(titleElement.GetString()))
                    {
                        throw new InvalidOperationException(titleElement.GetString());
                    }
                }
                catch (JsonException)
                {
                    // Не-JSON ответ ниже выводится как текст.
                }
            }

            // Reached for a blank body, non-JSON text, or JSON without any recognized property; a
            // blank body with status 500 gives "Сервер вернул ошибку 500.", otherwise the raw body
            // is the message.
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(content)
                    ? $"Сервер вернул ошибку {(int)response.StatusCode}."
                    : content);
        }

        /// <summary>
        /// Adds name=value only for a non-blank value, trimmed and escaped, e.g. " a b " gives
        /// name=a%20b.
        /// </summary>
        private static void AddCommissionQuery(
            List<string> query,
            string name,
            string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
            }
        }










        public async Task<ApiFileResult?> NewSkladAsync(string mode, ContragentsModel request)
        {
            // mode is escaped into the query; the counterparty model goes in the JSON body.
            var url = $"administrirovanie/newsklad?mode={Uri.EscapeDataString(mode)}";
            try
            {
                // Expects a file back; non-2xx statuses and exceptions both return null.
                var response = await _httpClient.PostAsJsonAsync(url, request);

                if (!response.IsSuccessStatusCode)
                    return null;

                byte[] bytes = await response.Content.ReadAsByteArrayAsync();

                // Fallback name is document_ followed by a 32-hex-digit GUID and .pdf.
                var fileName =
                    response.Content.Headers.ContentDisposition?.FileNameStar ??
                    response.Content.Headers.ContentDisposition?.FileName ??
                    $"document_{Guid.NewGuid():N}.pdf";

                fileName = fileName.Trim('"');

                return new ApiFileResult
                {
                    FileName = fileName,
                    Bytes = bytes
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("API ERROR: " + ex.Message);
                return null;
            }
        }

        // Переименование склада
        public async Task<bool> EditSkladNameAsync(long id, string name, string mode)
        {
            // The anonymous body serializes as {"name": ...}; the result is just whether the
            // status was 2xx.
            var url = $"administrirovanie/sklady/{id}?mode={Uri.EscapeDataString(mode)}";
            using var response = await _httpClient.PutAsJsonAsync(url, new { name });
            return response.IsSuccessStatusCode;
        }

        // Удаление склада
        public async Task<bool> DeleteSkladAsync(long id, string mode)
        {
            // Same path as the rename call, sent with DELETE; only the status decides the result.
            var url = $"administrirovanie/sklady/{id}?mode={Uri.EscapeDataString(mode)}";
            using var response = await _httpClient.DeleteAsync(url);
            return response.IsSuccessStatusCode;
        }

        // === РЕЕСТР ДОГОВОРОВ ===

        public async Task<List<ContractListItemModel>> GetContractsAsync(
            string mode,
            string? contractType = null,
            string? contractStatus = null,
            string? search = null,
            CancellationToken cancellationToken = default)
        {
            // mode is always sent; each optional filter is trimmed, escaped and added only when
            // not blank.
            var query = new List<string>
            {
                "mode=" + Uri.EscapeDataString(mode)
            };

            if (!string.IsNullOrWhiteSpace(contractType))
            {
                query.Add("contractType=" + Uri.EscapeDataString(contractType.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(contractStatus))
            {
                query.Add("contractStatus=" + Uri.EscapeDataString(contractStatus.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                query.Add("search=" + Uri.EscapeDataString(search.Trim()));
            }

            // Example: mode "m", contractType " sale ", no status or search give
            // "contracts/reading?mode=m&contractType=sale".
            var url = "contracts/reading?" + string.Join("&", query);

            // A non-2xx status throws HttpRequestException from GetFromJsonAsync; a JSON null body
            // becomes an empty list.
            return await _httpClient.GetFromJsonAsync<List<ContractListItemModel>>(
                url,
                cancellationToken
            ) ?? new();
        }

        public async Task<ApiFileResult> DownloadContractDocumentAsync(
            string mode,
            long contractId,
            string documentCode,
            CancellationToken cancellationToken = default)
        {
            // mode and documentCode are escaped, the id is formatted directly.
            var url =
                $"contracts/download?mode={Uri.EscapeDataString(mode)}" +
                $"&id={contractId}" +
                $"&documentCode={Uri.EscapeDataString(documentCode)}";

            // ResponseHeadersRead returns once headers arrive; ReadContractFileAsync reads the
            // body before the using disposes the response.
            using var response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            );

            return await ReadContractFileAsync(response, cancellationToken);
        }

        /// <summary>
        /// Failures come back as a ContractOperationResult with Success false rather than as
        /// exceptions.
        /// </summary>
        public async Task<ContractOperationResult> UploadSignedContractAsync(
            string mode,
            long contractId,
            FileResult file,
            CancellationToken cancellationToken = default)
        {
            await using var fileStream = await file.OpenReadAsync();

            using var form = new MultipartFormDataContent();
            using var content = new StreamContent(fileStream);

            content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");

            form.Add(new StringContent(mode), "mode");
            // The id is formatted with InvariantCulture, so it is always plain digits.
            form.Add(new StringContent(contractId.ToString(System.Globalization.CultureInfo.InvariantCulture)), "contractId");
            form.Add(content, "file", "signed-contract.pdf");

            using var response = await _httpClient.PostAsync(
                "contracts/uploadsigned",
                form,
                cancellationToken
            );

            // On success a JSON null body yields the default success message; otherwise the
            // server's own result is returned.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<ContractOperationResult>(cancellationToken)
                       ?? new ContractOperationResult
                       {
                           Success = true,
                           Message = "Подписанный договор загружен."
                       };
            }

            // On failure the server's JSON result is used when it parses, with whatever Success it
            // carries; otherwise the status text below.
            var error = await TryReadContractOperationResultAsync(response, cancellationToken);

            return error ?? new ContractOperationResult
            {
                Success = false,
                Message = $"Сервер вернул ошибку {(int)response.StatusCode}."
            };
        }

        public async Task<ApiFileResult> DownloadSignedContractAsync(
            string mode,
            long contractId,
            CancellationToken cancellationToken = default)
        {
            // Only mode needs escaping; the id is a number formatted directly.
            var url =
                $"contracts/downloadsigned?mode={Uri.EscapeDataString(mode)}" +
                $"&id={contractId}";

            using var response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            );

            return await ReadContractFileAsync(response, cancellationToken);
        }

        /// <summary>
        /// mode goes in the query, the model in the JSON body; success and failure are returned as
        /// results, not thrown.
        /// </summary>
        public async Task<ContractOperationResult> UpdateContractStatusAsync(
            string mode,
            ContractStatusUpdateModel model,
            CancellationToken cancellationToken = default)
        {
            var url = "contracts/updatestatus?mode=" + Uri.EscapeDataString(mode);

            using var response = await _httpClient.PostAsJsonAsync(
                url,
                model,
                cancellationToken
            );

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<ContractOperationResult>(cancellationToken)
                       ?? new ContractOperationResult
                       {
                           Success = true,
                           Message = "Статус договора обновлён."
                       };
            }

            var error = await TryReadContractOperationResultAsync(response, cancellationToken);

            return error ?? new ContractOperationResult
            {
                Success = false,
                Message = $"Сервер вернул ошибку {(int)response.StatusCode}."
            };
        }

        /// <summary>
        /// Throws through EnsureContractsSuccessAsync on a failing status; there is no length
        /// check, and the fallback name is "Договор.pdf".
        /// </summary>
        private static async Task<ApiFileResult> ReadContractFileAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            await EnsureContractsSuccessAsync(response, cancellationToken);

            var fileName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ??
                "Договор.pdf";

            return new ApiFileResult
            {
                FileName = fileName,
                Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            };
        }

        /// <summary>
        /// Uses the server's Message when the body parses as a ContractOperationResult, otherwise
        /// the status text.
        /// </summary>
        private static async Task EnsureContractsSuccessAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var error = await TryReadContractOperationResultAsync(response, cancellationToken);

            throw new InvalidOperationException(
                error?.Message ??
                $"Сервер вернул ошибку {(int)response.StatusCode}."
            );
        }

        /// <summary>
        /// The bare catch turns every failure, cancellation included, into null, as in the shipment
        /// version.
        /// </summary>
        private static async Task<ContractOperationResult?> TryReadContractOperationResultAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            try
            {
                return await response.Content.ReadFromJsonAsync<ContractOperationResult>(
                    cancellationToken
                );
            }
            catch
            {
                return null;
            }
        }








        // === ЗАКАЗЫ ===

        public async Task<List<OrderListItemModel>> GetOrdersAsync(
            string mode,
            string? search = null,
            string? orderType = null,
            string? source = null,
            string? status = null,
            string? paymentStatus = null,
            long? warehouseId = null,
            DateOnly? dateFrom = null,
            DateOnly? dateTo = null,
            int? amountFrom = null,
            int? amountTo = null,
            CancellationToken cancellationToken = default)
        {
            // mode is always first; text filters go through AddOrderParameter, the rest are added
            // below only when set.
            var query = new List<string>
            {
                "mode=" + Uri.EscapeDataString(mode)
            };

            AddOrderParameter(query, "search", search);
            AddOrderParameter(query, "orderType", orderType);
            AddOrderParameter(query, "source", source);
            AddOrderParameter(query, "status", status);
            AddOrderParameter(query, "paymentStatus", paymentStatus);

            // Only a positive warehouse id filters; null and 0 are left out.
            if (warehouseId is > 0)
            {
                query.Add($"warehouseId={warehouseId.Value}");
            }

            if (dateFrom is not null)
            {
                query.Add($"dateFrom={dateFrom.Value:yyyy-MM-dd}");
            }

            if (dateTo is not null)
            {
                query.Add($"dateTo={dateTo.Value:yyyy-MM-dd}");
            }

            // Amounts are sent whenever non-null, including 0 and negatives, unlike warehouseId;
            // e.g. amountFrom 0 adds amountFrom=0.
            if (amountFrom is not null)
            {
                query.Add($"amountFrom={amountFrom.Value}");
            }

            if (amountTo is not null)
            {
                query.Add($"amountTo={amountTo.Value}");
            }

            // Example: mode "m", source " site ", amountTo 500 give
            // "orders/reading?mode=m&source=site&amountTo=500".
            var url = "orders/reading?" + string.Join("&", query);

            // A non-2xx status throws HttpRequestException; a JSON null body becomes an empty
            // list.
            return await _httpClient.GetFromJsonAsync<List<OrderListItemModel>>(
                url,
                cancellationToken
            ) ?? [];
        }

        /// <summary>
        /// A 404 returns null; other failures throw HttpRequestException with the status but
        /// without the server's message.
        /// </summary>
        public async Task<OrderDetailsModel?> GetOrderAsync(
            string mode,
            long id,
            CancellationToken cancellationToken = default)
        {
            string url =
                $"orders/readingproduct?id={id}" +
                $"&mode={Uri.EscapeDataString(mode)}";

            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            // Must follow the 404 check, which would otherwise be thrown here as well.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<OrderDetailsModel>(
                cancellationToken
            );
        }

        public async Task<List<OrderWarehouseModel>> GetOrderWarehousesAsync(
            string mode,
            CancellationToken cancellationToken = default)
        {
            // mode is the only parameter, escaped before concatenation.
            var url =
                "orders/warehouses?mode=" +
                Uri.EscapeDataString(mode);

            return await _httpClient.GetFromJsonAsync<List<OrderWarehouseModel>>(
                url,
                cancellationToken
            ) ?? [];
        }

        /// <summary>
        /// Same shape as GetOrderWarehousesAsync against the endpoint used for the filter list.
        /// </summary>
        public async Task<List<OrderWarehouseModel>> GetOrderFilterWarehousesAsync(
            string mode,
            CancellationToken cancellationToken = default)
        {
            var url =
                "orders/filterwarehouses?mode=" +
                Uri.EscapeDataString(mode);

            return await _httpClient.GetFromJsonAsync<List<OrderWarehouseModel>>(
                url,
                cancellationToken
            ) ?? [];
        }

        public async Task<List<OrderCounterpartyModel>> GetOrderCounterpartiesAsync(
            string mode,
            string orderType,
            CancellationToken cancellationToken = default)
        {
            // Both values are escaped; a null orderType throws ArgumentNullException before any
            // request.
            var url =
                "orders/counterparties?mode=" +
                Uri.EscapeDataString(mode) +
                "&orderType=" +
                Uri.EscapeDataString(orderType);

            return await _httpClient.GetFromJsonAsync<List<OrderCounterpartyModel>>(
                url,
                cancellationToken
            ) ?? [];
        }

        public async Task<List<OrderProductModel>> GetOrderProductsAsync(
            string mode,
            long warehouseId,
            string orderType,
            string? search,
            CancellationToken cancellationToken = default)
        {
            // warehouseId is always sent, 0 included; search is added only when not blank,
            // trimmed.
            var url =
                $"orders/products?mode={Uri.EscapeDataString(mode)}" +
                $"&warehouseId={warehouseId}" +
                $"&orderType={Uri.EscapeDataString(orderType)}";

            if (!string.IsNullOrWhiteSpace(search))
            {
                url += "&search=" + Uri.EscapeDataString(search.Trim());
            }

            return await _httpClient.GetFromJsonAsync<List<OrderProductModel>>(
                url,
                cancellationToken
            ) ?? [];
        }

        /// <summary>
        /// HTTP failures never throw here; they come back as an OrderOperationResultModel.
        /// </summary>
        public async Task<OrderOperationResultModel> SaveOrderAsync(
            SaveOrderRequestModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "orders/save",
                model,
                cancellationToken
            );

            // The body is read before the status is examined because the same helper serves both
            // the success and failure paths.
            OrderOperationResultModel? operationResult =
                await ReadOrderOperationAsync(response, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // A blank success body gives the default "Заказ сохранён." result.
                return operationResult ?? new OrderOperationResultModel
                {
                    Success = true,
                    Message = "Заказ сохранён."
                };
            }

            // A blank failure body gives the status text, e.g. 409 gives "Сервер вернул ошибку
            // 409.".
            return operationResult ?? new OrderOperationResultModel
            {
                Success = false,
                Message = $"Сервер вернул ошибку {(int)response.StatusCode}."
            };
        }

        /// <summary>
        /// Trims and escapes a non-blank value; blank values add nothing.
        /// </summary>
        private static void AddOrderParameter(
            ICollection<string> parameters,
            string name,
            string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                parameters.Add(
                    name + "=" + Uri.EscapeDataString(value.Trim())
                );
            }
        }

        /// <summary>
        /// Returns null only for a blank body; any other body yields a result.
        /// </summary>
        private static async Task<OrderOperationResultModel?> ReadOrderOperationAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            try
            {
                // Web defaults make property names camelCase and case-insensitive; any JSON object
                // that fits the model deserializes to a non-null result, so the detail/title
                // handling below is reached only for bodies that fail deserialization, such as
                // plain text.
                var result = JsonSerializer.Deserialize<OrderOperationResultModel>(
                    content,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)
                );

                if (result is not null)
                {
                    return result;
                }
            }
            catch (JsonException)
            {
            }

            // The message starts as the raw body with surrounding quotes removed, e.g. "\"Out of
            // stock\"" gives Out of stock.
            string message = content.Trim('"');

            try
            {
                using JsonDocument document = JsonDocument.Parse(content);

                // detail is preferred over title; plain text fails to parse and keeps the trimmed
                // body as the message.
                if (document.RootElement.TryGetProperty("detail", out var detail) &&
                    !string.IsNullOrWhiteSpace(detail.GetString()))
                {
                    message = detail.GetString()!;
                }
                else if (document.RootElement.TryGetProperty("title", out var title) &&
                         !string.IsNullOrWhiteSpace(title.GetString()))
                {
                    message = title.GetString()!;
                }
            }
            catch (JsonException)
            {
            }

            // Results built here are always marked as failed, whatever the status code.
            return new OrderOperationResultModel
            {
                Success = false,
                Message = message
            };
        }

        // === ПРОИЗВОДСТВО ===

        public async Task<List<ManufacturingOrderListModel>> GetManufacturingOrdersAsync(
            string mode,
            string? search = null,
            string? status = null,
            long? counterpartyId = null,
            DateOnly? dateFrom = null,
            DateOnly? dateTo = null,
            CancellationToken cancellationToken = default)
        {
            // mode is always first; search and status are trimmed and escaped, and each filter is
            // added only when set.
            var parameters = new List<string> { "mode=" + Uri.EscapeDataString(mode) };
            if (!string.IsNullOrWhiteSpace(search)) parameters.Add("search=" + Uri.EscapeDataString(search.Trim()));
            if (!string.IsNullOrWhiteSpace(status)) parameters.Add("status=" + Uri.EscapeDataString(status.Trim()));
            // Only a positive counterparty id filters.
            if (counterpartyId is > 0) parameters.Add($"counterpartyId={counterpartyId.Value}");
            if (dateFrom is not null) parameters.Add($"dateFrom={dateFrom.Value:yyyy-MM-dd}");
            if (dateTo is not null) parameters.Add($"dateTo={dateTo.Value:yyyy-MM-dd}");
            return await _httpClient.GetFromJsonAsync<List<ManufacturingOrderListModel>>(
                "manufacturing/reading?" + string.Join("&", parameters), cancellationToken) ?? [];
        }

        public async Task<ManufacturingEditorModel> GetManufacturingEditorAsync(
            string mode,
            long id = 0,
            CancellationToken cancellationToken = default)
        {
            // id is always sent, so a call without an id sends id=0.
            string url = $"manufacturing/editor?mode={Uri.EscapeDataString(mode)}&id={id}";
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken);
            // A failing status throws InvalidOperationException carrying the server's message; a
            // JSON null body also throws.
            await EnsureManufacturingSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<ManufacturingEditorModel>(cancellationToken)
                ?? throw new InvalidOperationException("Сервер вернул пустую карточку заказа.");
        }

        public async Task<ManufacturingOperationResultModel> SaveManufacturingOrderAsync(
            SaveManufacturingOrderModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "manufacturing/save", model, cancellationToken);
            // The body's result is returned whatever the status; the fallback applies only to a
            // blank body, with Success following the status.
            return await ReadManufacturingResultAsync(response, cancellationToken) ?? new()
            {
                Success = response.IsSuccessStatusCode,
                Message = response.IsSuccessStatusCode ? "Операция выполнена." : $"Сервер вернул ошибку {(int)response.StatusCode}."
            };
        }

        public async Task<ApiFileResult> DownloadManufacturingDocumentAsync(
            string mode,
            long orderId,
            string kind,
            bool signed,
            CancellationToken cancellationToken = default)
        {
            // signed is interpolated directly, so it goes out as "True" or "False", unlike the
            // lowercase form used for work-service tasks and accounting settlements.
            string url = $"manufacturing/document?mode={Uri.EscapeDataString(mode)}&id={orderId}&kind={Uri.EscapeDataString(kind)}&signed={signed}";
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken);
            // The status is checked before the name or body is read, so a failure never becomes a
            // file.
            await EnsureManufacturingSuccessAsync(response, cancellationToken);
            // FileNameStar, then FileName, then "Документ.pdf"; quotes are trimmed from whichever
            // is chosen.
            string fileName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName ?? "Документ.pdf";
            return new ApiFileResult { FileName = fileName.Trim('"'), Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken) };
        }

        /// <summary>
        /// Form names are capitalized; the file is sent as application/pdf under its own name, or
        /// signed.pdf when the name is null.
        /// </summary>
        public async Task<ManufacturingOperationResultModel> UploadManufacturingDocumentAsync(
            string mode,
            long orderId,
            string kind,
            FileResult file,
            CancellationToken cancellationToken = default)
        {
            await using Stream stream = await file.OpenReadAsync();
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(mode), "Mode");
            content.Add(new StringContent(orderId.ToString()), "OrderId");
            content.Add(new StringContent(kind), "Kind");
            using var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new("application/pdf");
            content.Add(fileContent, "File", file.FileName ?? "signed.pdf");
            using HttpResponseMessage response = await _httpClient.PostAsync("manufacturing/document", content, cancellationToken);
            return await ReadManufacturingResultAsync(response, cancellationToken) ?? new()
            {
                Success = response.IsSuccessStatusCode,
                Message = response.IsSuccessStatusCode ? "Документ загружен." : $"Сервер вернул ошибку {(int)response.StatusCode}."
            };
        }

        /// <summary>
        /// Throws with the parsed Message, or the status text when the body is blank or its Message
        /// is null.
        /// </summary>
        private static async Task EnsureManufacturingSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (response.IsSuccessStatusCode) return;
            var result = await ReadManufacturingResultAsync(response, cancellationToken);
            throw new InvalidOperationException(result?.Message ?? $"Сервер вернул ошибку {(int)response.StatusCode}.");
        }

        /// <summary>
        /// Returns null for a blank body; otherwise a parsed result or a failure built from the raw
        /// text.
        /// </summary>
        private static async Task<ManufacturingOperationResultModel?> ReadManufacturingResultAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(content)) return null;
            try
            {
                var result = JsonSerializer.Deserialize<ManufacturingOperationResultModel>(
                    content,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                // Success and Message come from the body as sent; the status code is not applied
                // to a parsed result.
                if (result is not null) return result;
            }
            catch (JsonException)
            {
            }
            // Non-JSON text becomes a failed result with the body, surrounding quotes removed, as
            // its message.
            return new ManufacturingOperationResultModel { Success = false, Message = content.Trim('"') };
        }

        // === БУХГАЛТЕРИЯ ===

        public async Task<AccountingSyncResultModel> SynchronizeAccountingAsync(
            string mode,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsync(
                "accounting/synchronize?mode=" + Uri.EscapeDataString(mode),
                null,
                cancellationToken);
            // A failing status throws InvalidOperationException with the raw body; a JSON null
            // body becomes a default result.
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<AccountingSyncResultModel>(cancellationToken)
                ?? new AccountingSyncResultModel();
        }

        public async Task<AccountingMetadataModel> GetAccountingMetadataAsync(
            string mode,
            CancellationToken cancellationToken = default)
        {
            // A non-2xx status throws from GetFromJsonAsync; a JSON null body becomes a default
            // model.
            return await _httpClient.GetFromJsonAsync<AccountingMetadataModel>(
                "accounting/metadata?mode=" + Uri.EscapeDataString(mode),
                cancellationToken)
                ?? new AccountingMetadataModel();
        }

        public async Task<AccountingOverviewModel> GetAccountingOverviewAsync(
            string mode,
            DateOnly dateFrom,
            DateOnly dateTo,
            CancellationToken cancellationToken = default)
        {
            // Both dates are required and formatted as yyyy-MM-dd; only mode is escaped.
            string url = $"accounting/overview?mode={Uri.EscapeDataString(mode)}&dateFrom={dateFrom:yyyy-MM-dd}&dateTo={dateTo:yyyy-MM-dd}";
            return await _httpClient.GetFromJsonAsync<AccountingOverviewModel>(url, cancellationToken)
                ?? new AccountingOverviewModel();
        }

        public async Task<AccountingPagedResultModel<AccountingOperationModel>> GetAccountingOperationsAsync(
            string mode,
            DateOnly? dateFrom = null,
            DateOnly? dateTo = null,
            string? search = null,
            string? type = null,
            string? sourceType = null,
            long? counterpartyId = null,
            int page = 1,
            int pageSize = 80,
            CancellationToken cancellationToken = default)
        {
            // page and pageSize are always sent, defaulting to 1 and 80, so the server always
            // receives explicit paging.
            var query = new List<string>
            {
                "mode=" + Uri.EscapeDataString(mode),
                $"page={page}",
                $"pageSize={pageSize}"
            };
            if (dateFrom is not null) query.Add($"dateFrom={dateFrom.Value:yyyy-MM-dd}");
            if (dateTo is not null) query.Add($"dateTo={dateTo.Value:yyyy-MM-dd}");
            // Text filters are trimmed and escaped by AddAccountingParameter and skipped when
            // blank.
            AddAccountingParameter(query, "search", search);
            AddAccountingParameter(query, "type", type);
            AddAccountingParameter(query, "sourceType", sourceType);
            if (counterpartyId is > 0) query.Add($"counterpartyId={counterpartyId.Value}");
            // A non-2xx status throws HttpRequestException; a JSON null body becomes an empty page
            // model.
            return await _httpClient.GetFromJsonAsync<AccountingPagedResultModel<AccountingOperationModel>>(
                "accounting/operations?" + string.Join("&", query), cancellationToken)
                ?? new AccountingPagedResultModel<AccountingOperationModel>();
        }

        /// <summary>
        /// A 404 returns null; other failures throw with the raw body through
        /// EnsureAccountingSuccessAsync.
        /// </summary>
        public async Task<AccountingOperationDetailsModel?> GetAccountingOperationAsync(
            string mode,
            long id,
            CancellationToken cancellationToken = default)
        {
            string url = $"accounting/operations/{id}?mode={Uri.EscapeDataString(mode)}";
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<AccountingOperationDetailsModel>(cancellationToken);
        }

        /// <summary>
        /// ReadAccountingResultAsync returns a result for success and failure alike, so HTTP errors
        /// never throw here.
        /// </summary>
        public async Task<AccountingApiResultModel> CreateAccountingOperationAsync(
            CreateAccountingOperationModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "accounting/operations", model, cancellationToken);
            return await ReadAccountingResultAsync(response, cancellationToken);
        }

        /// <summary>
        /// Same handling as CreateAccountingOperationAsync against the payments endpoint.
        /// </summary>
        public async Task<AccountingApiResultModel> CreateAccountingPaymentAsync(
            CreateAccountingPaymentModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "accounting/payments", model, cancellationToken);
            return await ReadAccountingResultAsync(response, cancellationToken);
        }

        public async Task<AccountingApiResultModel> ReverseAccountingOperationAsync(
            string mode,
            long id,
            string? reason,
            string? userName,
            CancellationToken cancellationToken = default)
        {
            // The anonymous payload serializes as camelCase mode, reason and userName; null values
            // are sent as JSON null.
            var payload = new { mode, reason, userName };
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                $"accounting/operations/{id}/reverse", payload, cancellationToken);
            return await ReadAccountingResultAsync(response, cancellationToken);
        }

        public async Task<List<AccountingSettlementModel>> GetAccountingSettlementsAsync(
            string mode,
            string? search = null,
            bool overdueOnly = false,
            CancellationToken cancellationToken = default)
        {
            // overdueOnly is lowercased, so true goes out as "true".
            string url = "accounting/settlements?mode=" + Uri.EscapeDataString(mode) +
                "&overdueOnly=" + overdueOnly.ToString().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(search)) url += "&search=" + Uri.EscapeDataString(search.Trim());
            return await _httpClient.GetFromJsonAsync<List<AccountingSettlementModel>>(url, cancellationToken) ?? [];
        }

        public async Task<AccountingSettlementDetailsModel?> GetAccountingSettlementAsync(
            string mode,
            long counterpartyId,
            string? contractNumber,
            CancellationToken cancellationToken = default)
        {
            // The counterparty id goes in the path; contractNumber is trimmed, escaped and added
            // only when not blank.
            string url = $"accounting/settlements/{counterpartyId}?mode={Uri.EscapeDataString(mode)}";
            if (!string.IsNullOrWhiteSpace(contractNumber)) url += "&contractNumber=" + Uri.EscapeDataString(contractNumber.Trim());
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken);
            // A 404 means no settlement record and returns null.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<AccountingSettlementDetailsModel>(cancellationToken);
        }

        public async Task<AccountingReportModel> GetAccountingReportAsync(
            string mode,
            string type,
            DateOnly dateFrom,
            DateOnly dateTo,
            CancellationToken cancellationToken = default)
        {
            // type, mode and both dates are always sent; a non-2xx status throws from
            // GetFromJsonAsync.
            string url = $"accounting/reports?mode={Uri.EscapeDataString(mode)}&type={Uri.EscapeDataString(type)}&dateFrom={dateFrom:yyyy-MM-dd}&dateTo={dateTo:yyyy-MM-dd}";
            return await _httpClient.GetFromJsonAsync<AccountingReportModel>(url, cancellationToken)
                ?? new AccountingReportModel();
        }

        public async Task<ApiFileResult> ExportAccountingReportAsync(
            string mode,
            string type,
            string format,
            DateOnly dateFrom,
            DateOnly dateTo,
            CancellationToken cancellationToken = default)
        {
            // format is used both in the query and, below, in the fallback file name.
            string url = $"accounting/reports/export?mode={Uri.EscapeDataString(mode)}&type={Uri.EscapeDataString(type)}&format={Uri.EscapeDataString(format)}&dateFrom={dateFrom:yyyy-MM-dd}&dateTo={dateTo:yyyy-MM-dd}";
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken);
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return new ApiFileResult
            {
                FileName = FileName(response, "Бухгалтерия." + format),
                Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            };
        }

        /// <summary>
        /// Uploads a file attached to a transaction and returns the server's description of it;
        /// failures throw.
        /// </summary>
        public async Task<AccountingDocumentModel> UploadAccountingDocumentAsync(
            string mode,
            long transactionId,
            string kind,
            bool isSigned,
            FileResult file,
            CancellationToken cancellationToken = default)
        {
            await using Stream stream = await file.OpenReadAsync();
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(mode), "Mode");
            content.Add(new StringContent(transactionId.ToString()), "TransactionId");
            content.Add(new StringContent(kind), "Kind");
            // bool.ToString gives "True" or "False" here, capitalized.
            content.Add(new StringContent(isSigned.ToString()), "IsSigned");
            using var fileContent = new StreamContent(stream);
            // GetExtension returns an empty string for a name without extension and null for a
            // null name; both fail the ".pdf" test and give application/octet-stream.
            string extension = Path.GetExtension(file.FileName);
            fileContent.Headers.ContentType = new(string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)
                ? "application/pdf" : "application/octet-stream");
            // A null file name falls back to document.bin for the part name.
            content.Add(fileContent, "File", file.FileName ?? "document.bin");
            using HttpResponseMessage response = await _httpClient.PostAsync("accounting/documents", content, cancellationToken);
            // A failing status throws with the raw body; a JSON null body on success also throws
            // below.
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<AccountingDocumentModel>(cancellationToken)
                ?? throw new InvalidOperationException("Сервер не вернул сведения о документе.");
        }

        /// <summary>
        /// The file name comes from FileName, falling back to document.bin; the body is fully
        /// buffered.
        /// </summary>
        public async Task<ApiFileResult> DownloadAccountingDocumentAsync(
            string mode,
            long documentId,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                $"accounting/documents/{documentId}?mode={Uri.EscapeDataString(mode)}",
                cancellationToken);
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return new ApiFileResult
            {
                FileName = FileName(response, "document.bin"),
                Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            };
        }

        public async Task DeleteAccountingDocumentAsync(
            string mode,
            long documentId,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.DeleteAsync(
                $"accounting/documents/{documentId}?mode={Uri.EscapeDataString(mode)}",
                cancellationToken);
            // Success is only the absence of an exception; nothing is returned.
            await EnsureAccountingSuccessAsync(response, cancellationToken);
        }

        public async Task<AccountingAccountModel> SaveAccountingAccountAsync(
            SaveAccountingAccountModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "accounting/accounts", model, cancellationToken);
            // A failing status throws with the raw body, a JSON null body throws as well.
            await EnsureAccountingSuccessAsync(response, cancellationToken);
            return await response.Content.ReadFromJsonAsync<AccountingAccountModel>(cancellationToken)
                ?? throw new InvalidOperationException("Сервер не вернул сохранённый счёт.");
        }

        public async Task<AccountingApiResultModel> CloseAccountingPeriodAsync(
            CloseAccountingPeriodModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "accounting/periods/close", model, cancellationToken);
            // Failures are returned as a result with Success false rather than thrown.
            return await ReadAccountingResultAsync(response, cancellationToken);
        }

        private static void AddAccountingParameter(ICollection<string> query, string name, string? value)
        {
            // Trims and escapes a non-blank value; blank values add nothing.
            if (!string.IsNullOrWhiteSpace(value)) query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
        }

        /// <summary>
        /// Takes FileNameStar, then FileName; a blank result gives the fallback, otherwise quotes
        /// are trimmed, e.g. "\"report.csv\"" gives report.csv.
        /// </summary>
        private static string FileName(HttpResponseMessage response, string fallback)
        {
            string? name = response.Content.Headers.ContentDisposition?.FileNameStar
                ?? response.Content.Headers.ContentDisposition?.FileName;
            return string.IsNullOrWhiteSpace(name) ? fallback : name.Trim('"');
        }

        /// <summary>
        /// Turns any response into a result: parsed JSON when possible, otherwise a result built
        /// from the status and raw text.
        /// </summary>
        private static async Task<AccountingApiResultModel> ReadAccountingResultAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(content))
            {
                try
                {
                    var result = JsonSerializer.Deserialize<AccountingApiResultModel>(
                        content,
                        new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    // A parsed result keeps the body's Success on a 2xx but is forced to false on
                    // a failing status; the reverse is not applied.
                    if (result is not null) { if (!response.IsSuccessStatusCode) result.Success = false; return result; }
                }
                catch (JsonException) { }
            }

            // Fallback: a 2xx gives "Операция выполнена."; a failure gives the raw body without
            // quotes, or the status text when the body is blank.
            return new AccountingApiResultModel
            {
                Success = response.IsSuccessStatusCode,
                Message = response.IsSuccessStatusCode ? "Операция выполнена." :
                    (string.IsNullOrWhiteSpace(content) ? $"Сервер вернул ошибку {(int)response.StatusCode}." : content.Trim('"'))
            };
        }

        /// <summary>
        /// Uses the whole body as the message without JSON parsing, so a JSON error body becomes
        /// the message verbatim.
        /// </summary>
        private static async Task EnsureAccountingSuccessAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            if (response.IsSuccessStatusCode) return;
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(content)
                ? $"Сервер вернул ошибку {(int)response.StatusCode}." : content.Trim('"'));
        }


        // Чтение Цены сайта


        public async Task<SiteTargetSettingsModel> GetSiteTargetSettingsAsync()
        {
            // A failing status throws with only the status code; the body is not read for the
            // message.
            var response = await _httpClient.GetAsync("price/site-target-settings");

            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Не удалось получить настройки цены сайта: {(int)response.StatusCode}");

            var settings = await response.Content.ReadFromJsonAsync<SiteTargetSettingsModel>();

            // A JSON null body is an error, so callers always receive settings or an exception.
            if (settings == null)
                throw new InvalidOperationException("Сервер вернул пустые настройки.");

            return settings;
        }

        /// <summary>
        /// Returns the count the server reports as recalculated; e.g. a body {"recalculated":15}
        /// gives 15 and a JSON null body gives 0.
        /// </summary>
        public async Task<int> SaveSiteTargetSettingsAsync(SiteTargetSettingsModel settings)
        {
            using var response = await _httpClient.PutAsJsonAsync("price/site-target-settings", settings);

            if (!response.IsSuccessStatusCode)
            {
                var errorText = await response.Content.ReadAsStringAsync();
                // The error text is capped at 450 characters.
                throw new InvalidOperationException(errorText.Length > 450 ? errorText[..450] : errorText);
            }

            var result = await response.Content.ReadFromJsonAsync<SiteTargetRecalculateResult>();
            return result?.Recalculated ?? 0;
        }







        // === РЕЕСТР ЮРИДИЧЕСКИХ ДОКУМЕНТОВ ===

        public async Task<List<DocumentRegistryEntryModel>> GetDocumentRegistryAsync(
            CancellationToken ct = default)
        {
            // A failing status throws HttpRequestException via EnsureRegistrySuccessAsync; a JSON
            // null body becomes an empty list.
            using var response = await _httpClient.GetAsync("document-registry", ct);
            await EnsureRegistrySuccessAsync(response, ct);
            return await response.Content.ReadFromJsonAsync<List<DocumentRegistryEntryModel>>(ct)
                   ?? new List<DocumentRegistryEntryModel>();
        }

        public async Task<List<DocumentRegistryFileModel>> GetRegistryVersionsAsync(
            string code,
            CancellationToken ct = default)
        {
            // code is escaped as a path segment, so "a/b" becomes a%2Fb and stays one segment.
            using var response = await _httpClient.GetAsync(
                $"document-registry/{Uri.EscapeDataString(code)}/versions",
                ct);
            await EnsureRegistrySuccessAsync(response, ct);
            return await response.Content.ReadFromJsonAsync<List<DocumentRegistryFileModel>>(ct)
                   ?? new List<DocumentRegistryFileModel>();
        }

        /// <summary>
        /// Sends edition, slot and status as form fields, the last under the name approvalStatus,
        /// plus the file as application/octet-stream whatever its type.
        /// </summary>
        public async Task UploadRegistryFileAsync(
            string code,
            string edition,
            string slot,
            string status,
            FileResult file,
            CancellationToken ct = default)
        {
            await using var stream = await file.OpenReadAsync();
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(edition), "edition");
            form.Add(new StringContent(slot), "slot");
            form.Add(new StringContent(status), "approvalStatus");
            // This part has no using of its own; disposing the form disposes it.
            var content = new StreamContent(stream);
            content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // The file's own name is sent as given.
            form.Add(content, "file", file.FileName);
            using var response = await _httpClient.PostAsync(
                $"document-registry/{Uri.EscapeDataString(code)}/upload",
                form,
                ct);
            await EnsureRegistrySuccessAsync(response, ct);
        }

        /// <summary>
        /// Streams the file straight into CommunityToolkit.Maui's FileSaver without buffering it
        /// into a byte array.
        /// </summary>
        public async Task SaveRegistryFileAsync(
            DocumentRegistryFileModel file,
            CancellationToken ct = default)
        {
            using var response = await _httpClient.GetAsync(
                $"document-registry/files/{file.Id}",
                HttpCompletionOption.ResponseHeadersRead,
                ct);
            await EnsureRegistrySuccessAsync(response, ct);
            // Using declarations dispose in reverse order, so the stream is released before the
            // response that owns it.
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var result = await CommunityToolkit.Maui.Storage.FileSaver.Default
                .SaveAsync(file.OriginalFilename, stream, ct);
            // Throws when the save result reports failure, so the caller sees a failed save as an
            // exception.
            result.EnsureSuccess();
        }

        /// <summary>
        /// The exception text holds the numeric status, the reason phrase and at most the first 450
        /// characters of the body.
        /// </summary>
        private static async Task EnsureRegistrySuccessAsync(
            HttpResponseMessage response,
            CancellationToken ct)
        {
            if (response.IsSuccessStatusCode) return;
            var body = await response.Content.ReadAsStringAsync(ct);
            if (body.Length > 450) body = body[..450];
            throw new HttpRequestException(
                $"API документов: {(int)response.StatusCode} {response.ReasonPhrase}. {body}");
        }

        // === МОЙ АККАУНТ (админ) ===

        public async Task<MyAccountModel> GetMyAccountAsync(
            CancellationToken ct = default)
        {
            // A non-2xx status throws from GetFromJsonAsync, a JSON null body throws
            // InvalidOperationException.
            return await _httpClient.GetFromJsonAsync<MyAccountModel>("my-account", ct)
                ?? throw new InvalidOperationException(
                    "Сервер вернул пустой профиль.");
        }

        public async Task UpdateMyContactsAsync(
            string phone,
            string email,
            CancellationToken ct = default)
        {
            // The anonymous body serializes as phone and email; failures go through
            // EnsureMyAccountSuccessAsync.
            using var response = await _httpClient.PutAsJsonAsync(
                "my-account/contacts", new { phone, email }, ct);
            await EnsureMyAccountSuccessAsync(response, ct);
        }

        public async Task ChangeMyPasswordAsync(
            string current,
            string replacement,
            string confirmation,
            CancellationToken ct = default)
        {
            // Parameter names differ from the JSON names: current goes out as currentPassword,
            // replacement as newPassword.
            using var response = await _httpClient.PostAsJsonAsync(
                "my-account/change-password",
                new
                {
                    currentPassword = current,
                    newPassword = replacement,
                    confirmation
                },
                ct);
            await EnsureMyAccountSuccessAsync(response, ct);
        }

        public async Task RevokeMySessionAsync(
            Guid id,
            CancellationToken ct = default)
        {
            // The "D" format writes the id as 36 characters with hyphens.
            using var response = await _httpClient.PostAsync(
                $"my-account/sessions/{id:D}/revoke", null, ct);
            await EnsureMyAccountSuccessAsync(response, ct);
        }

        public async Task RevokeOtherMySessionsAsync(
            CancellationToken ct = default)
        {
            using var response = await _httpClient.PostAsync(
                "my-account/sessions/revoke-others", null, ct);
            // Same failure handling as the other account calls.
            await EnsureMyAccountSuccessAsync(response, ct);
        }

        /// <summary>
        /// Uses the body's "message" when present and non-null, otherwise the whole body, e.g. a
        /// 400 with {"message":"x"} gives "Ошибка профиля (HTTP 400): x".
        /// </summary>
        private static async Task EnsureMyAccountSuccessAsync(
            HttpResponseMessage response,
            CancellationToken ct)
        {
            if (response.IsSuccessStatusCode) return;
            string body = await response.Content.ReadAsStringAsync(ct);
            string message;
            try
            {
                // An empty or non-JSON body throws JsonException, which sends the raw body,
                // possibly empty, into the message.
                using var document = JsonDocument.Parse(body);
                message = document.RootElement.TryGetProperty(
                    "message", out var m) ? m.GetString() ?? body : body;
            }
            catch (JsonException)
            {
                message = body;
            }
            throw new HttpRequestException(
                $"Ошибка профиля (HTTP {(int)response.StatusCode}): {message}");
        }



        // === УВЕДОМЛЕНИЯ О ЗАКАЗАХ ===

        public async Task<ApplicationNotificationBatchModel> GetOrderNotificationsAsync(
            string mode,
            long afterId,
            CancellationToken cancellationToken = default)
            => await GetApplicationNotificationsAsync(
                "orders",
                mode,
                afterId,
                cancellationToken);

        /// <summary>
        /// Delegates to GetApplicationNotificationsAsync with section "purchases", as the order
        /// variant does with "orders".
        /// </summary>
        public async Task<ApplicationNotificationBatchModel> GetPurchaseNotificationsAsync(
            string mode,
            long afterId,
            CancellationToken cancellationToken = default)
            => await GetApplicationNotificationsAsync(
                "purchases",
                mode,
                afterId,
                cancellationToken);

        private static async Task<ApplicationNotificationBatchModel> GetApplicationNotificationsAsync(
            string section,
            string mode,
            long afterId,
            CancellationToken cancellationToken)
        {
            // afterId is clamped at 0, so -5 becomes afterId=0; section and mode are both escaped.
            string url =
                $"application-notifications/{Uri.EscapeDataString(section)}?mode={Uri.EscapeDataString(mode)}" +
                $"&afterId={Math.Max(0, afterId)}";

            // A non-2xx status throws from GetFromJsonAsync, a JSON null body becomes an empty
            // batch.
            return await _httpClient.GetFromJsonAsync<ApplicationNotificationBatchModel>(
                       url,
                       cancellationToken)
                   ?? new ApplicationNotificationBatchModel();
        }




        // Закупы

        public async Task<List<PurchaseListItemModel>> GetPurchasesAsync(
            string mode,
            string? status = null,
            string? search = null,
            CancellationToken cancellationToken = default)
        {
            // status and search are trimmed, escaped and added only when not blank.
            string url = "purchases/reading?mode=" + Uri.EscapeDataString(mode);
            if (!string.IsNullOrWhiteSpace(status))
                url += "&status=" + Uri.EscapeDataString(status.Trim());
            if (!string.IsNullOrWhiteSpace(search))
                url += "&search=" + Uri.EscapeDataString(search.Trim());

            return await _httpClient.GetFromJsonAsync<List<PurchaseListItemModel>>(
                       url,
                       cancellationToken)
                   ?? [];
        }

        public async Task<List<PurchaseMaterialSettingModel>> GetPurchaseMaterialsAsync(
            string mode,
            string? search = null,
            CancellationToken cancellationToken = default)
        {
            // search is trimmed, escaped and added only when not blank.
            string url = "purchases/materials?mode=" + Uri.EscapeDataString(mode);
            if (!string.IsNullOrWhiteSpace(search))
                url += "&search=" + Uri.EscapeDataString(search.Trim());

            return await _httpClient.GetFromJsonAsync<List<PurchaseMaterialSettingModel>>(
                       url,
                       cancellationToken)
                   ?? [];
        }

        /// <summary>
        /// The purchase id goes in the path; ReadPurchaseResultAsync returns results for success
        /// and failure alike.
        /// </summary>
        public async Task<PurchaseOperationResultModel> ChangePurchaseAsync(
            long id,
            ChangePurchaseModel model,
            CancellationToken cancellationToken = default)
        {
            using var response = await _httpClient.PostAsJsonAsync(
                $"purchases/{id}/change",
                model,
                cancellationToken);

            return await ReadPurchaseResultAsync(response, cancellationToken);
        }

        /// <summary>
        /// Same handling as ChangePurchaseAsync against the material settings endpoint.
        /// </summary>
        public async Task<PurchaseOperationResultModel> SavePurchaseMaterialSettingsAsync(
            long id,
            UpdatePurchaseMaterialSettingModel model,
            CancellationToken cancellationToken = default)
        {
            using var response = await _httpClient.PostAsJsonAsync(
                $"purchases/materials/{id}/settings",
                model,
                cancellationToken);

            return await ReadPurchaseResultAsync(response, cancellationToken);
        }

        /// <summary>
        /// Same rules as ReadAccountingResultAsync: a parsed body is returned with Success forced
        /// false on a failing status, otherwise a result is built from the status and raw text.
        /// </summary>
        private static async Task<PurchaseOperationResultModel> ReadPurchaseResultAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!string.IsNullOrWhiteSpace(content))
            {
                try
                {
                    var result = JsonSerializer.Deserialize<PurchaseOperationResultModel>(
                        content,
                        new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    if (result is not null)
                    {
                        // Only downgrades: a 2xx never turns a body's false into true.
                        if (!response.IsSuccessStatusCode)
                            result.Success = false;
                        return result;
                    }
                }
                catch (JsonException)
                {
                }
            }

            // A blank failure body gives the status text, otherwise the raw body without
            // surrounding quotes.
            return new PurchaseOperationResultModel
            {
                Success = response.IsSuccessStatusCode,
                Message = response.IsSuccessStatusCode
                    ? "Операция выполнена."
                    : string.IsNullOrWhiteSpace(content)
                        ? $"Сервер вернул ошибку {(int)response.StatusCode}."
                        : content.Trim('"')
            };
        }




        // === Буфер Контента с сайтом ===

        // === Clean Business Architecture: Articles ===
        public async Task<List<SiteArticleEditorModel>> GetArticlesAsync(bool admin)
        {
            // admin chooses the admin endpoint through SendSiteAdminAsync; otherwise the public
            // endpoint is called directly, and both share EnsureSiteSuccessAsync.
            using var response = admin
                ? await SendSiteAdminAsync(HttpMethod.Get, "site/admin/articles")
                : await _httpClient.GetAsync("site/articles");
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<SiteArticleEditorModel>>()
                   ?? new();
        }

        /// <summary>
        /// Uses GetFromJsonAsync, so a 401 or 403 here throws HttpRequestException rather than the
        /// UnauthorizedAccessException its sibling methods raise.
        /// </summary>
        public async Task<List<SiteProductOption>> GetPublishedProductsAsync()
            => await _httpClient.GetFromJsonAsync<List<SiteProductOption>>("site/products") ?? new();

        public async Task<List<SiteScentProfileEditorModel>> GetScentProfilesAsync(bool admin)
        {
            // Same admin/public split as GetArticlesAsync, for the quiz profiles.
            using var response = admin
                ? await SendSiteAdminAsync(HttpMethod.Get, "site/admin/quiz/profiles")
                : await _httpClient.GetAsync("site/quiz/profiles");
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<SiteScentProfileEditorModel>>()
                   ?? new();
        }

        public async Task<SiteArticleEditorModel> SaveArticleAsync(SiteArticleEditorModel item)
        {
            ArgumentNullException.ThrowIfNull(item);
            // Id 0 sends a POST to the collection; any other id sends a PUT to that article, e.g.
            // Id 5 gives PUT "site/admin/articles/5".
            bool isNew = item.Id == 0;
            using var response = await SendSiteAdminAsync(
                isNew ? HttpMethod.Post : HttpMethod.Put,
                isNew ? "site/admin/articles" : $"site/admin/articles/{item.Id}",
                item);
            await EnsureSiteSuccessAsync(response);
            // The server's copy is returned, so callers should use it in place of the item they
            // sent.
            return await response.Content.ReadFromJsonAsync<SiteArticleEditorModel>()
                   ?? throw new InvalidOperationException("Сервер вернул пустую статью.");
        }

        public async Task<string> UploadArticleImageAsync(
            FileResult file,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(file);
            // Opened outside a using and closed in finally, so the size-limit throw still releases
            // it.
            var data = await file.OpenReadAsync();
            try
            {
                // 8_388_608 is 8 × 1024 × 1024 bytes; Length is only read when the stream can
                // seek, so a non-seekable stream is sent without this check.
                if (data.CanSeek && data.Length > 8_388_608)
                {
                    throw new InvalidOperationException(
                        "Размер изображения не должен превышать 8 МБ.");
                }

                using var form = new MultipartFormDataContent();
                using var content = new StreamContent(data);
                // Chosen by lowercased extension, so "A.PNG" gives image/png; anything else,
                // including .jpg, .gif or no extension, gives image/jpeg.
                string mimeType = Path.GetExtension(file.FileName).ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    _ => "image/jpeg"
                };
                content.Headers.ContentType = new(mimeType);
                form.Add(content, "file", file.FileName);
                using var response = await _httpClient.PostAsync(
                    "site/admin/articles/image",
                    form,
                    ct);
                // 401 or 403 throws UnauthorizedAccessException; other failures throw
                // HttpRequestException with part of the body.
                await EnsureSiteSuccessAsync(response);
                var result = await response.Content.ReadFromJsonAsync<SiteArticleImageUploadResult>(ct);
                // A null result or blank Url throws, so the returned string is never empty.
                if (string.IsNullOrWhiteSpace(result?.Url))
                    throw new InvalidOperationException(
                        "API не вернул ссылку на загруженное изображение.");
                return result.Url;
            }
            finally
            {
                // Runs on every path, including the size-limit throw and upload failures.
                if (data is not null) await data.DisposeAsync();
            }
        }

        public async Task DeleteArticleAsync(long id)
        {
            // The id goes in the path; only the status is checked.
            using var response = await SendSiteAdminAsync(
                HttpMethod.Delete, $"site/admin/articles/{id}");
            await EnsureSiteSuccessAsync(response);
        }

        public async Task SaveScentProfileAsync(SiteScentProfileEditorModel item)
        {
            ArgumentNullException.ThrowIfNull(item);
            // Keyed by ProductId in the path, so saving always targets that product's profile.
            using var response = await SendSiteAdminAsync(
                HttpMethod.Put,
                $"site/admin/quiz/profiles/{item.ProductId}",
                item);
            await EnsureSiteSuccessAsync(response);
        }

        public async Task DeleteScentProfileAsync(long productId)
        {
            // Only the status is checked.
            using var response = await SendSiteAdminAsync(
                HttpMethod.Delete, $"site/admin/quiz/profiles/{productId}");
            await EnsureSiteSuccessAsync(response);
        }

        public async Task<List<SiteEditorialSectionEditorModel>> GetSiteEditorialSectionsAsync()
        {
            // A JSON null body becomes an empty list.
            using var response = await SendSiteAdminAsync(HttpMethod.Get, "site/admin/content");
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<SiteEditorialSectionEditorModel>>() ?? new();
        }

        public async Task<SiteEditorialSectionEditorModel> SaveSiteEditorialSectionAsync(SiteEditorialSectionEditorModel item)
        {
            ArgumentNullException.ThrowIfNull(item);
            using var response = await SendSiteAdminAsync(
                HttpMethod.Put,
                "site/admin/content/" + Uri.EscapeDataString(item.Key),
                item);
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<SiteEditorialSectionEditorModel>()
                ?? throw new InvalidOperationException("API не вернул настройки секции.");
        }

        public async Task RestoreDefaultSiteEditorialSectionAsync(string key)
        {
            // A DELETE on the section key; only the status is checked.
            using var response = await SendSiteAdminAsync(
                HttpMethod.Delete,
                "site/admin/content/" + Uri.EscapeDataString(key));
            await EnsureSiteSuccessAsync(response);
        }

        public async Task<List<SiteScentOptionEditorModel>> GetScentOptionsAsync()
        {
            // A JSON null body becomes an empty list.
            using var response = await SendSiteAdminAsync(HttpMethod.Get, "site/admin/quiz/options");
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<List<SiteScentOptionEditorModel>>() ?? new();
        }

        public async Task<SiteScentOptionEditorModel> SaveScentOptionAsync(SiteScentOptionEditorModel option)
        {
            using var response = await SendSiteAdminAsync(
                HttpMethod.Put,
                "site/admin/quiz/options/" + Uri.EscapeDataString(option.Kind) + "/" + Uri.EscapeDataString(option.Code),
                option);
            await EnsureSiteSuccessAsync(response);
            return await response.Content.ReadFromJsonAsync<SiteScentOptionEditorModel>()
                ?? throw new InvalidOperationException("API не вернул вариант подбора.");
        }

        public async Task DeleteScentOptionAsync(string kind, string code)
        {
            // Same path building as SaveScentOptionAsync, sent with DELETE.
            using var response = await SendSiteAdminAsync(
                HttpMethod.Delete,
                "site/admin/quiz/options/" + Uri.EscapeDataString(kind) + "/" + Uri.EscapeDataString(code));
            await EnsureSiteSuccessAsync(response);
        }

        private static async Task<HttpResponseMessage> SendSiteAdminAsync(
            HttpMethod method,
            string path,
            object? body = null)
        {
            // The request is disposed when this method returns; the response is not, so each
            // caller owns and disposes it.
            using var request = new HttpRequestMessage(method, path);
            // JsonContent.Create uses the web defaults, so properties go out camelCase; without a
            // body the request has no content.
            if (body is not null) request.Content = JsonContent.Create(body);
            // No cancellation token is passed, so only the client's 3-minute timeout can end these
            // calls early.
            return await _httpClient.SendAsync(request);
        }

        private static async Task EnsureSiteSuccessAsync(HttpResponseMessage response)
        {
            // Checked before the success test: any 401 or 403 becomes UnauthorizedAccessException
            // regardless of body.
            if (response.StatusCode is HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(
                    "Недостаточно прав для управления сайтом.");
            }
            if (response.IsSuccessStatusCode) return;
            string body = await response.Content.ReadAsStringAsync();
            // Other failures keep at most 300 body characters, e.g. a 500 with a 2000-character
            // page gives "API 500: " and its first 300 characters.
            throw new HttpRequestException(
                $"API {(int)response.StatusCode}: " +
                body[..Math.Min(body.Length, 300)]);
        }

        public async Task<StaffBonusQuote> QuoteSiteBonusAsync(
            StaffBonusQuoteRequest request,
            bool forSale,
            CancellationToken ct = default)
        {
            // forSale picks the sale quote endpoint; otherwise the order quote endpoint is used.
            string path = forSale
                ? "site-clients/bonus/quote"
                : "site-clients/bonus/order-quote";
            using var response = await _httpClient.PostAsJsonAsync(
                path,
                request,
                ct);
            if (!response.IsSuccessStatusCode)
            {
                string body =
                    $"Бонусный расчёт отклонён ({(int)response.StatusCode}): ";
                // The full body is appended untruncated to the status prefix.
                body += await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(body);
            }

            // A JSON null body throws, so callers always get a quote or an exception.
            return await response.Content.ReadFromJsonAsync<StaffBonusQuote>(ct)
                   ?? throw new InvalidOperationException(
                       "Сервер не вернул бонусный расчёт.");
        }

        public async Task<List<SitePrivateCustomerModel>> SearchSitePrivateCustomersAsync(
            bool forSales,
            string query,
            CancellationToken cancellationToken = default)
        {
            // forSales picks the sales search; otherwise the orders search.
            var endpoint = forSales ? "site-clients/sales" : "site-clients/orders";
            // The query is trimmed and escaped, e.g. " ab c " gives "?q=ab%20c".
            var path = endpoint + "?q=" + Uri.EscapeDataString(query.Trim());
            return await _httpClient.GetFromJsonAsync<List<SitePrivateCustomerModel>>(
                       path,
                       cancellationToken)
                   ?? [];
        }



        /// <summary>
        /// path is used exactly as given, so callers must escape their own query values; the JSON
        /// comes back untyped and a non-2xx status throws HttpRequestException.
        /// </summary>
        public async Task<JsonElement> GrowthReadAsync(string path, CancellationToken ct = default)
            => await _httpClient.GetFromJsonAsync<JsonElement>(path, ct);

        public async Task<JsonElement> GrowthWriteAsync(
            string path,
            object request,
            bool put = false,
            CancellationToken ct = default)
        {
            // put chooses PUT, otherwise POST; the request is serialized with the web defaults.
            using var response = put
                ? await _httpClient.PutAsJsonAsync(path, request, ct)
                : await _httpClient.PostAsJsonAsync(path, request, ct);
            // The body is read before the status check so the error message can include it.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Сервер {(int)response.StatusCode}: {body}");
            }
            // A 2xx with an empty body throws JsonException here.
            return JsonSerializer.Deserialize<JsonElement>(body);
        }





        public async Task<SupplyOrderDocumentMetadataModel> GetSupplyOrderDocumentMetadataAsync(
            long orderId,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                $"orders/{orderId}/supply-documents/metadata",
                cancellationToken);

            // The error text comes from ReadSupplyDocumentErrorAsync and is thrown as
            // InvalidOperationException.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    await ReadSupplyDocumentErrorAsync(response, cancellationToken));
            }

            // Read with SupplyDocumentsJson, so camelCase and PascalCase names both bind; a JSON
            // null body throws.
            return await response.Content.ReadFromJsonAsync<SupplyOrderDocumentMetadataModel>(
                       SupplyDocumentsJson,
                       cancellationToken)
                   ?? throw new InvalidOperationException(
                       "Сервер не вернул сведения о документах поставки.");
        }

        public async Task<ApiFileResult> GenerateSupplyOrderDocumentAsync(
            long orderId,
            GenerateSupplyOrderDocumentModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                $"orders/{orderId}/supply-documents/generate",
                model,
                SupplyDocumentsJson,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    await ReadSupplyDocumentErrorAsync(response, cancellationToken));
            }

            // The file is buffered fully before the length check.
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // A 2xx with zero bytes is an error rather than an empty file.
            if (bytes.Length == 0)
            {
                throw new InvalidOperationException("Сервер вернул пустой PDF.");
            }

            // FileNameStar, then FileName, then "Документ поставки.pdf"; quotes are trimmed from
            // whichever is chosen.
            var fileName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName ??
                "Документ поставки.pdf";

            return new ApiFileResult
            {
                FileName = fileName.Trim('"'),
                Bytes = bytes,
            };
        }

        /// <summary>
        /// Picks message, then detail, then title, then the raw body; e.g.
        /// {"title":"Bad","detail":"Qty"} gives Qty because detail is checked first.
        /// </summary>
        private static async Task<string> ReadSupplyDocumentErrorAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(content))
            {
                // A blank body gives the status text, e.g. 502 gives "Сервер вернул ошибку 502.".
                return $"Сервер вернул ошибку {(int)response.StatusCode}.";
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(content);

                if (document.RootElement.TryGetProperty("message", out var message) &&
                    !string.IsNullOrWhiteSpace(message.GetString()))
                {
                    return message.GetString()!;
                }

                if (document.RootElement.TryGetProperty("detail", out var detail) &&
                    !string.IsNullOrWhiteSpace(detail.GetString()))
                {
                    return detail.GetString()!;
                }

                if (document.RootElement.TryGetProperty("title", out var title) &&
                    !string.IsNullOrWhiteSpace(title.GetString()))
                {
                    return title.GetString()!;
                }
            }
            catch (JsonException)
            {
            }

            // Non-JSON text is trimmed of whitespace, then quotes, so "  \"x\" " gives x.
            return content.Trim().Trim('"');
        }

        public async Task<long> CreateTransportCounterpartyAsync(
            string mode,
            ContragentsModel partner)
        {
            // Both checks run before any request, so an invalid call sends nothing.
            if (string.IsNullOrWhiteSpace(mode))
            {
                throw new InvalidOperationException("Не указан режим работы.");
            }

            // Only a counterparty flagged as a transport company is accepted.
            if (!partner.is_transport_company)
            {
                throw new InvalidOperationException(
                    "У контрагента нет признака транспортной компании.");
            }

            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "administrirovanie/newsklad?mode=" + Uri.EscapeDataString(mode),
                partner);

            // The raw body is appended to the message untruncated.
            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    "Не удалось сохранить транспортную компанию: " + error);
            }

            // The success body is parsed from the stream as a JSON document.
            using var document = await JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync());

            // The property must be exactly "id" and an integer that fits a long; a string such as
            // "12" or a fraction fails. The status was already a success, so a repeat could save
            // the counterparty a second time.
            if (!document.RootElement.TryGetProperty("id", out var idElement) ||
                !idElement.TryGetInt64(out long id))
            {
                throw new InvalidOperationException(
                    "Сервер не вернул ID. Не повторяйте запрос, проверьте список контрагентов.");
            }

            return id;
        }

        public async Task SetTransportCounterpartyAsync(
            string mode,
            long id,
            bool isTransportCompany)
        {
            // Checked before any request.
            if (string.IsNullOrWhiteSpace(mode))
            {
                throw new InvalidOperationException("Не указан режим работы.");
            }

            using HttpResponseMessage response = await _httpClient.PutAsJsonAsync(
                $"administrirovanie/counterparties/{id}/transport-company?mode={Uri.EscapeDataString(mode)}",
                new { isTransportCompany });

            // The raw body is appended to the message untruncated.
            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException(
                    "Не удалось обновить признак: " + error);
            }
        }

        public async Task<List<EmployeeListModel>> GetEmployeesAsync(
            string? search = null,
            string? status = null,
            CancellationToken cancellationToken = default)
        {
            // Starts empty, so with no filters the URL has no query string at all.
            var parameters = new List<string>();
            if (!string.IsNullOrWhiteSpace(search))
            {
                parameters.Add("search=" + Uri.EscapeDataString(search.Trim()));
            }

            // "all" is an exact, case-sensitive sentinel for no filter; status is escaped but not
            // trimmed, unlike search.
            if (!string.IsNullOrWhiteSpace(status) && status != "all")
            {
                parameters.Add("status=" + Uri.EscapeDataString(status));
            }

            // No filters give "employees/reading"; search " x " alone gives
            // "employees/reading?search=x".
            var url = "employees/reading" +
                      (parameters.Count == 0 ? string.Empty : "?" + string.Join("&", parameters));

            // Read with WorkforceJson; a non-2xx status throws HttpRequestException, a JSON null
            // body gives an empty list.
            return await _httpClient.GetFromJsonAsync<List<EmployeeListModel>>(
                       url,
                       WorkforceJson,
                       cancellationToken)
                   ?? [];
        }

        public async Task<EmployeeDetailsModel> GetEmployeeAsync(
            long id,
            CancellationToken cancellationToken = default)
        {
            // A JSON null body throws the not-found message, while an actual 404 throws
            // HttpRequestException from GetFromJsonAsync instead.
            return await _httpClient.GetFromJsonAsync<EmployeeDetailsModel>(
                       $"employees/details/{id}",
                       WorkforceJson,
                       cancellationToken)
                   ?? throw new InvalidOperationException("Сотрудник не найден.");
        }

        public async Task<EmployeeMetadataModel> GetEmployeeMetadataAsync(
            CancellationToken cancellationToken = default)
        {
            // A JSON null body becomes a default metadata model.
            return await _httpClient.GetFromJsonAsync<EmployeeMetadataModel>(
                       "employees/metadata",
                       WorkforceJson,
                       cancellationToken)
                   ?? new EmployeeMetadataModel();
        }

        public async Task<EmployeeOperationResultModel> SaveEmployeeAsync(
            SaveEmployeeModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "employees/save",
                model,
                WorkforceJson,
                cancellationToken);

            // Failures throw InvalidOperationException with the server's message; a JSON null
            // success body gives a new result.
            return await ReadWorkforceResultAsync<EmployeeOperationResultModel>(
                response,
                cancellationToken);
        }

        public async Task<List<WorkServiceTaskListModel>> GetWorkServiceTasksAsync(
            string? search = null,
            string? status = null,
            string? obligationType = null,
            CancellationToken cancellationToken = default)
        {
            // Starts empty, so with no filters the URL has no query string.
            var parameters = new List<string>();
            if (!string.IsNullOrWhiteSpace(search))
            {
                parameters.Add("search=" + Uri.EscapeDataString(search.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(status) && status != "all")
            {
                parameters.Add("status=" + Uri.EscapeDataString(status));
            }

            // obligationType uses the same "all" sentinel as status and is likewise not trimmed.
            if (!string.IsNullOrWhiteSpace(obligationType) && obligationType != "all")
            {
                parameters.Add("obligationType=" + Uri.EscapeDataString(obligationType));
            }

            var url = "work-service-tasks/reading" +
                      (parameters.Count == 0 ? string.Empty : "?" + string.Join("&", parameters));

            return await _httpClient.GetFromJsonAsync<List<WorkServiceTaskListModel>>(
                       url,
                       WorkforceJson,
                       cancellationToken)
                   ?? [];
        }

        public async Task<WorkServiceTaskMetadataModel> GetWorkServiceTaskMetadataAsync(
            CancellationToken cancellationToken = default)
        {
            return await _httpClient.GetFromJsonAsync<WorkServiceTaskMetadataModel>(
                       "work-service-tasks/metadata",
                       WorkforceJson,
                       cancellationToken)
                   ?? new WorkServiceTaskMetadataModel();
        }

        public async Task<WorkServiceTaskDetailsModel> GetWorkServiceTaskAsync(
            long id,
            CancellationToken cancellationToken = default)
        {
            // A JSON null body throws the not-found message; a 404 throws HttpRequestException.
            return await _httpClient.GetFromJsonAsync<WorkServiceTaskDetailsModel>(
                       $"work-service-tasks/details/{id}",
                       WorkforceJson,
                       cancellationToken)
                   ?? throw new InvalidOperationException("Задание не найдено.");
        }

        public async Task<WorkServiceTaskOperationResultModel> SaveWorkServiceTaskAsync(
            SaveWorkServiceTaskModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                "work-service-tasks/save",
                model,
                WorkforceJson,
                cancellationToken);

            // Same result handling as SaveEmployeeAsync.
            return await ReadWorkforceResultAsync<WorkServiceTaskOperationResultModel>(
                response,
                cancellationToken);
        }

        public async Task<WorkServiceTaskOperationResultModel> ChangeWorkServiceTaskStatusAsync(
            long id,
            WorkServiceTaskStatusModel model,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                $"work-service-tasks/{id}/status",
                model,
                WorkforceJson,
                cancellationToken);

            // The task id goes in the path, the status model in the body.
            return await ReadWorkforceResultAsync<WorkServiceTaskOperationResultModel>(
                response,
                cancellationToken);
        }

        public async Task<ApiFileResult> DownloadWorkServiceTaskDocumentAsync(
            long id,
            string kind,
            bool signed,
            CancellationToken cancellationToken = default)
        {
            // signed is lowercased, so it goes out as "true" or "false".
            string url =
                $"work-service-tasks/{id}/document" +
                $"?kind={Uri.EscapeDataString(kind)}&signed={signed.ToString().ToLowerInvariant()}";
            using HttpResponseMessage response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // A failing status throws InvalidOperationException through ReadWorkforceErrorAsync
            // before the body is read.
            await EnsureWorkforceSuccessAsync(response, cancellationToken);

            // FileNameStar is used as is, FileName has its quotes trimmed, and "Документ.pdf" is
            // the fallback.
            var fileName =
                response.Content.Headers.ContentDisposition?.FileNameStar ??
                response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ??
                "Документ.pdf";
            return new ApiFileResult
            {
                FileName = fileName,
                Bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken),
            };
        }

        public async Task<WorkServiceTaskOperationResultModel> UploadWorkServiceTaskDocumentAsync(
            long id,
            string kind,
            FileResult file,
            CancellationToken cancellationToken = default)
        {
            await using Stream stream = await file.OpenReadAsync();

            // Form names are lowercase and the file always goes out as signed.pdf with type
            // application/pdf.
            using var form = new MultipartFormDataContent();
            using var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new("application/pdf");
            form.Add(new StringContent(kind), "kind");
            form.Add(fileContent, "file", "signed.pdf");

            using HttpResponseMessage response = await _httpClient.PostAsync(
                $"work-service-tasks/{id}/document",
                form,
                cancellationToken);

            return await ReadWorkforceResultAsync<WorkServiceTaskOperationResultModel>(
                response,
                cancellationToken);
        }

        /// <summary>
        /// The new() constraint lets a JSON null success body become a default T; a failing status
        /// throws InvalidOperationException.
        /// </summary>
        private static async Task<T> ReadWorkforceResultAsync<T>(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
            where T : class, new()
        {
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<T>(
                           WorkforceJson,
                           cancellationToken)
                       ?? new T();
            }

            throw new InvalidOperationException(
                await ReadWorkforceErrorAsync(response, cancellationToken));
        }

        private static async Task EnsureWorkforceSuccessAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            // Throws with the text from ReadWorkforceErrorAsync.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    await ReadWorkforceErrorAsync(response, cancellationToken));
            }
        }

        /// <summary>
        /// Picks message, then title, then the raw JSON text; a body that is not JSON falls into
        /// the catch, so plain-text errors are replaced by the status text.
        /// </summary>
        private static async Task<string> ReadWorkforceErrorAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            try
            {
                string content = await response.Content.ReadAsStringAsync(cancellationToken);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return $"Сервер вернул ошибку {(int)response.StatusCode}.";
                }

                using var document = JsonDocument.Parse(content);
                // GetString on a null message returns null, so the raw content is used instead.
                if (document.RootElement.TryGetProperty("message", out var message))
                {
                    return message.GetString() ?? content;
                }

                if (document.RootElement.TryGetProperty("title", out var title))
                {
                    return title.GetString() ?? content;
                }

                // Reached for a JSON object with neither property; the whole object text becomes
                // the message.
                return content.Trim('"');
            }
            catch
            {
                // Also covers a failure or cancellation while reading, turning it into the status
                // text, e.g. "Сервер вернул ошибку 403.".
                return $"Сервер вернул ошибку {(int)response.StatusCode}.";
            }
        }
    }
}
