/*
 * Sits in the HttpClient pipeline and puts the access token from AuthTokenStore on each outgoing
 * request. A token whose expiry has passed is refreshed before sending. A 401 on a request that
 * carried a token triggers one refresh and one resend of a copied request. RefreshAsync posts the
 * refresh token, saves the new profile through AuthTokenStore.SaveAsync and returns the new access
 * token. A shared lock lets only one refresh run at a time.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using BrireLor.Models;

namespace BrireLor.Services;

/// <summary>
/// Adds the stored access token to every request. An expired token is refreshed first, and a 401
/// is answered by one refresh and one retry. The sign-in and refresh calls go out as they are.
/// </summary>
public class JwtAuthenticationHandler : DelegatingHandler
{
    /// <summary>
    /// Static, so every handler instance and every client using one waits on the same refresh.
    /// </summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    public JwtAuthenticationHandler()
    {
        // Requests leave this handler through its own SocketsHttpHandler.
        InnerHandler = new SocketsHttpHandler();
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var path = request.RequestUri?.AbsolutePath ?? string.Empty;
        // These paths get no bearer token and no retry on 401.
        if (path.EndsWith("/auth/login", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("/auth/refresh", StringComparison.OrdinalIgnoreCase))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var (token, expiresAtUtc) = await AuthTokenStore.GetAccessTokenAsync();
        // With no stored token, the request goes out without Authorization. If the refresh fails,
        // the expired token is still sent, and its 401 leads to one more refresh attempt.
        if (!string.IsNullOrEmpty(token) && expiresAtUtc <= DateTimeOffset.UtcNow)
        {
            token = await RefreshAsync(token, cancellationToken) ?? token;
        }
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // The body is read before the first send, so the retry can send it again.
        byte[]? body = null;
        if (request.Content is not null)
        {
            body = await request.Content.ReadAsByteArrayAsync(cancellationToken);
        }
        var response = await base.SendAsync(request, cancellationToken);
        // Only a 401 on a request that carried a token is retried.
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(token))
        {
            return response;
        }

        // If another request already refreshed during the wait, the check inside RefreshAsync
        // returns that token without calling the server.
        var fresh = await RefreshAsync(token, cancellationToken);
        if (fresh is null)
        {
            return response;
        }
        // The first response is disposed only when a retry replaces it. When the refresh fails,
        // the caller gets the first response.
        response.Dispose();
        // A request message cannot be sent twice, so the retry is a copy.
        using var retry = new HttpRequestMessage(request.Method, request.RequestUri);
        foreach (var header in request.Headers)
        {
            // This also copies the old Authorization header, which is replaced below.
            retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        if (body is not null)
        {
            retry.Content = new ByteArrayContent(body);
            // Content headers such as Content-Type belong to the content, not the request, so they
            // are copied separately.
            foreach (var header in request.Content!.Headers)
            {
                retry.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fresh);
        // The retry's response is returned as it is, even a second 401, and there is no further
        // refresh.
        return await base.SendAsync(retry, cancellationToken);
    }

    /// <summary>
    /// Returns the new access token, or null when the server refuses the refresh token.
    /// </summary>
    private async Task<string?> RefreshAsync(string usedToken, CancellationToken cancellationToken)
    {
        // If the wait is cancelled, it throws before the try block, so the lock is never released
        // without having been taken.
        await RefreshLock.WaitAsync(cancellationToken);
        try
        {
            var (current, expiresAtUtc) = await AuthTokenStore.GetAccessTokenAsync();
            // Another request refreshed while this one waited.
            if (!string.IsNullOrEmpty(current) && current != usedToken && expiresAtUtc > DateTimeOffset.UtcNow)
            {
                return current;
            }
            var refreshToken = await AuthTokenStore.GetRefreshTokenAsync();
            if (string.IsNullOrEmpty(refreshToken))
            {
                return null;
            }
            // "auth/refresh" resolves below the base address because ApiConfiguration always ends
            // that address with "/".
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ApiConfiguration.BaseAddress, "auth/refresh"))
            {
                Content = JsonContent.Create(new { refreshToken })
            };
            // base.SendAsync skips this handler's own SendAsync, so the refresh call gets no token
            // and no retry.
            using var response = await base.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var profile = await response.Content.ReadFromJsonAsync<ProfileResponse>(cancellationToken);
            if (profile is null || string.IsNullOrEmpty(profile.accessToken))
            {
                return null;
            }
            // Saves the new tokens and reapplies the profile and its rights.
            await AuthTokenStore.SaveAsync(profile);
            return profile.accessToken;
        }
        finally
        {
            RefreshLock.Release();
        }
    }
}
