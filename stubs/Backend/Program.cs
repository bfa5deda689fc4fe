// Part of the backend stand-in: its start. `dotnet run --project stubs/Backend` serves on the address of
// BRIRELOR_API_URL (default http://127.0.0.1:5080/); tests start it in-process with BackendServer.StartAsync.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BrireLor.Backend;

var url = Environment.GetEnvironmentVariable("BRIRELOR_API_URL");
await using var server = await BackendServer.StartAsync(string.IsNullOrWhiteSpace(url) ? "http://127.0.0.1:5080/" : url, log: true);
if (double.TryParse(Environment.GetEnvironmentVariable("BRIRELOR_API_TOKEN_MINUTES"), NumberStyles.Float, CultureInfo.InvariantCulture, out var minutes))
{
    server.Store.AccessTokenLifetime = TimeSpan.FromMinutes(minutes);
}
Console.WriteLine($"Backend stand-in on {server.BaseAddress} (site images on {server.Store.MediaAddress}); access tokens live {server.Store.AccessTokenLifetime}.");
await server.WaitForShutdownAsync();

namespace BrireLor.Backend
{
    /// <summary>
    /// A running backend stand-in: its base address (ending in "/") and its Store. Each area maps its
    /// endpoints with one line in StartAsync.
    /// </summary>
    public sealed class BackendServer : IAsyncDisposable
    {
        private readonly WebApplication _app;

        public Store Store { get; }
        public Uri BaseAddress { get; }

        private BackendServer(WebApplication app, Store store, Uri baseAddress) => (_app, Store, BaseAddress) = (app, store, baseAddress);

        /// <summary>Starts on a loopback address; port 0 takes a free port.</summary>
        public static async Task<BackendServer> StartAsync(string url = "http://127.0.0.1:0", bool log = false)
        {
            var uri = new Uri(url);
            if (!uri.IsLoopback)
            {
                throw new ArgumentException($"The backend stand-in listens on loopback only, not {url}.", nameof(url));
            }
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                Args = ["--hostBuilder:reloadConfigOnChange=false"],
                ContentRootPath = AppContext.BaseDirectory
            });
            if (!log)
            {
                builder.Logging.ClearProviders();
            }
            // The site serves its images over https (the app previews only https addresses): a second loopback
            // port with a certificate made at start.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, uri.Port);
                kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate));
            });
            var app = builder.Build();
            using var seed = typeof(Store).Assembly.GetManifestResourceStream("seed.json")!;
            var store = new Store(new StreamReader(seed).ReadToEnd());
            store.MapAuth(app);
            store.MapAccount(app);
            store.MapAccounting(app);
            store.MapOrders(app);
            store.MapSite(app);
            store.MapWarehouse(app);
            store.MapSales(app);
            store.MapContracts(app);
            store.MapStaff(app);
            await app.StartAsync();
            // With port 0 the listed address carries the port taken.
            store.MediaAddress = app.Urls.First(u => u.StartsWith("https:")).TrimEnd('/') + "/site/media/";
            return new BackendServer(app, store, new Uri(app.Urls.First(u => u.StartsWith("http:")).TrimEnd('/') + "/"));
        }

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
