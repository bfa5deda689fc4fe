// Part of the backend stand-in: sign-in (auth/*) and the bearer sessions every area checks.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrireLor.Backend;

public sealed partial class Store
{
    private static readonly JsonSerializerOptions ProfileJson = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>How long an access token lives; the client refreshes it with the refresh token after that.</summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

    private sealed record LoginBody(string? Login, string? Password);
    private sealed record RefreshBody(string? RefreshToken);

    public void MapAuth(WebApplication app)
    {
        app.MapPost("auth/login", (LoginBody body) =>
        {
            lock (Gate)
            {
                var user = Users.Find(u => string.Equals(u.Login, body.Login, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
                if (user is null) return Fail(401, "Неверный логин или пароль.");
                var session = new Session { User = user };
                Sessions.Add(session);
                return Profile(Issue(session), withTokens: true);
            }
        });
        app.MapPost("auth/refresh", (RefreshBody body) =>
        {
            lock (Gate)
            {
                var session = Sessions.Find(s => s.RefreshToken == body.RefreshToken);
                if (session is null) return Results.Unauthorized();
                session.LastUsedAt = DateTimeOffset.UtcNow;
                return Profile(Issue(session), withTokens: true);
            }
        });
        app.MapGet("auth/me", (HttpContext http) => Run(http, null, TabLevel.Hidden, null, (_, session) => Profile(session, withTokens: false)));
        app.MapPost("auth/logout", (HttpContext http) => Run(http, null, TabLevel.Hidden, null, (_, session) =>
        {
            Sessions.Remove(session);
            return Results.NoContent();
        }));
    }

    /// <summary>The live session whose unexpired access token the request carries as its bearer, or null.</summary>
    public Session? Authenticate(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header["Bearer ".Length..].Trim();
        lock (Gate)
        {
            var session = Sessions.Find(s => s.AccessToken == token && s.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow);
            if (session is not null) session.LastUsedAt = DateTimeOffset.UtcNow;
            return session;
        }
    }

    /// <summary>Gives the session new tokens; the old ones stop working.</summary>
    private Session Issue(Session session)
    {
        session.AccessToken = NewToken();
        session.AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow + AccessTokenLifetime;
        session.RefreshToken = "cdmx_" + NewToken();
        return session;
    }

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static IResult Profile(Session session, bool withTokens) => Results.Json(new
    {
        id = session.User.Id,
        name = session.User.Name,
        role = session.User.Role,
        mode = session.User.Mode,
        accessToken = withTokens ? session.AccessToken : null,
        refreshToken = withTokens ? session.RefreshToken : null,
        accessTokenExpiresAtUtc = withTokens ? session.AccessTokenExpiresAtUtc : (DateTimeOffset?)null,
        tabAccess = session.User.Rights.Select(r => new { code = r.Key, level = r.Value })
    }, ProfileJson);
}
