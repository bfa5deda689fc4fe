/*
 * Caches the session tokens in static fields backed by SecureStorage. The fields are read from
 * storage once, on first use, and after that only RestoreAsync rereads them. SaveAsync and
 * UpdateProfileAsync write the tokens through to storage, unless the last SaveAsync turned
 * remembering off. Both also copy the profile into Preferences and pass its tab rights to
 * AppAccess. JwtAuthenticationHandler reads the access and refresh tokens here and saves refreshed
 * ones through SaveAsync. ClearAsync wipes the fields, the storage and the preferences together.
 */
using System.Globalization;
using System.Text.Json;
using BrireLor.Models;

namespace BrireLor.Services;

/// <summary>
/// Keeps the signed-in session: tokens in secure storage, the profile in preferences
/// (UserMode, UserName, UserID, UserRole and the tab rights that feed AppAccess).
/// </summary>
public static class AuthTokenStore
{
    private const string AccessTokenKey = "AuthAccessToken";
    private const string RefreshTokenKey = "AuthRefreshToken";
    private const string ExpiresKey = "AuthAccessTokenExpiresAtUtc";
    private const string TabAccessKey = "UserTabAccess";

    private static string? _accessToken;
    private static string? _refreshToken;
    private static DateTimeOffset _expiresAtUtc;
    private static bool _loaded;
    /// <summary>
    /// When false, StoreTokensAsync writes nothing, so the tokens live only in these fields for the
    /// rest of the process.
    /// </summary>
    private static bool _remember = true;

    public static async Task<string?> GetRefreshTokenAsync()
    {
        await LoadAsync();
        return _refreshToken;
    }

    public static async Task<(string? token, DateTimeOffset expiresAtUtc)> GetAccessTokenAsync()
    {
        await LoadAsync();
        return (_accessToken, _expiresAtUtc);
    }

    public static async Task<bool> HasSessionAsync()
        => !string.IsNullOrEmpty(await GetRefreshTokenAsync()) || !string.IsNullOrEmpty(_accessToken);

    public static async Task SaveAsync(ProfileResponse profile, bool rememberSession = true)
    {
        _remember = rememberSession;
        _accessToken = profile.accessToken;
        _refreshToken = profile.refreshToken;
        _expiresAtUtc = profile.accessTokenExpiresAtUtc;
        // Marked loaded so that a later LoadAsync does not replace these fresh tokens with the
        // stored ones.
        _loaded = true;
        await StoreTokensAsync();
        ApplyProfile(profile);
    }

    /// <summary>
    /// A reply without tokens (auth/me) keeps the stored ones.
    /// </summary>
    public static async Task UpdateProfileAsync(ProfileResponse profile)
    {
        await LoadAsync();
        // An empty token in the reply keeps the stored one. The expiry changes only together with
        // the access token.
        if (!string.IsNullOrEmpty(profile.accessToken))
        {
            _accessToken = profile.accessToken;
            _expiresAtUtc = profile.accessTokenExpiresAtUtc;
        }
        if (!string.IsNullOrEmpty(profile.refreshToken))
        {
            _refreshToken = profile.refreshToken;
        }
        // Stored only if the last SaveAsync kept remembering on.
        await StoreTokensAsync();
        ApplyProfile(profile);
    }

    public static Task ClearAsync()
    {
        _accessToken = null;
        _refreshToken = null;
        _expiresAtUtc = default;
        // Marked loaded so that the next read returns these nulls without rereading storage.
        _loaded = true;
        SecureStorage.Default.Remove(AccessTokenKey);
        SecureStorage.Default.Remove(RefreshTokenKey);
        SecureStorage.Default.Remove(ExpiresKey);
        foreach (var key in new[] { "UserMode", "UserName", "UserID", "UserRole", TabAccessKey })
        {
            Preferences.Default.Remove(key);
        }
        // Null rights, the same value LoadAsync passes when there is no session.
        AppAccess.Apply(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the stored session once and restores the rights.
    /// </summary>
    private static async Task LoadAsync()
    {
        if (_loaded) return;
        // Set before the awaits, so a second call does not start another read.
        _loaded = true;
        _accessToken = await SecureStorage.Default.GetAsync(AccessTokenKey);
        _refreshToken = await SecureStorage.Default.GetAsync(RefreshTokenKey);
        var expires = await SecureStorage.Default.GetAsync(ExpiresKey);
        // A missing or unparsable expiry becomes DateTimeOffset's default, which is earlier than
        // any current time. JwtAuthenticationHandler then treats the token as expired and
        // refreshes it before use.
        _expiresAtUtc = DateTimeOffset.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : default;
        var rights = Preferences.Default.Get(TabAccessKey, string.Empty);
        // Rights are restored only when both the stored rights JSON and a refresh token exist.
        // Otherwise null is applied.
        AppAccess.Apply(string.IsNullOrEmpty(rights) || string.IsNullOrEmpty(_refreshToken)
            ? null
            : JsonSerializer.Deserialize<List<TabAccessAssignmentModel>>(rights));
    }

    /// <summary>
    /// Reads the stored session again, as at the app's start.
    /// </summary>
    public static Task RestoreAsync()
    {
        _loaded = false;
        return LoadAsync();
    }

    private static async Task StoreTokensAsync()
    {
        if (!_remember) return;
        // Null tokens are stored as empty strings, which every IsNullOrEmpty check here reads as
        // no token.
        await SecureStorage.Default.SetAsync(AccessTokenKey, _accessToken ?? string.Empty);
        await SecureStorage.Default.SetAsync(RefreshTokenKey, _refreshToken ?? string.Empty);
        // The round-trip "O" format, which LoadAsync parses back with the invariant culture.
        await SecureStorage.Default.SetAsync(ExpiresKey, _expiresAtUtc.ToString("O", CultureInfo.InvariantCulture));
    }

    private static void ApplyProfile(ProfileResponse profile)
    {
        Preferences.Default.Set("UserMode", profile.mode ?? string.Empty);
        Preferences.Default.Set("UserName", profile.name ?? string.Empty);
        Preferences.Default.Set("UserID", profile.id.ToString(CultureInfo.InvariantCulture));
        Preferences.Default.Set("UserRole", profile.role ?? string.Empty);
        // A null rights list is stored as "[]".
        Preferences.Default.Set(TabAccessKey, JsonSerializer.Serialize(profile.tabAccess ?? []));
        AppAccess.Apply(profile.tabAccess);
    }
}
