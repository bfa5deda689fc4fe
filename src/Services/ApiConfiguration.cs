namespace BrireLor.Services;

/// <summary>
/// Where the API server lives. The address comes from the setting BRIRELOR_API_URL (an environment
/// variable) and is read once, before the first ApiServices client is built.
/// </summary>
public static class ApiConfiguration
{
    public const string AddressSetting = "BRIRELOR_API_URL";
    public const string DefaultAddress = "http://127.0.0.1:5080/";

    public static Uri BaseAddress { get; } = ReadAddress();

    private static Uri ReadAddress()
    {
        var value = Environment.GetEnvironmentVariable(AddressSetting);
        if (string.IsNullOrWhiteSpace(value))
        {
            value = DefaultAddress;
        }
        // Relative paths such as "auth/login" only resolve below the base when it ends in "/".
        return new Uri(value.EndsWith('/') ? value : value + "/");
    }
}
