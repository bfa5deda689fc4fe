namespace BrireLor.Services;

/// <summary>
/// The client of the older services (paths "api/..."), rooted at the server's address.
/// </summary>
public static class HttpClientProvider
{
    public static HttpClient Client { get; } = new HttpClient
    {
        BaseAddress = new Uri(ApiConfiguration.BaseAddress.GetLeftPart(UriPartial.Authority) + "/")
    };
}
