// Part of the backend stand-in: the in-memory store that every area file extends.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrireLor.Backend;

/// <summary>A tab right as the app has it (TabAccessLevel): 0 hidden, 1 read, 2 edit.</summary>
public enum TabLevel { Hidden, Read, Edit }

/// <summary>
/// All server data. Users and sessions are shared by both modes; everything else lives in one Data per
/// mode ("test", "work"), so the two modes never see each other's data. An area file adds its state as
/// settable properties of the partial class Data (filled, once per mode, from the seed.json section of the
/// same name) and a Map method called from BackendServer.StartAsync. Everything runs under Gate.
/// </summary>
public sealed partial class Store
{
    public static readonly string[] Modes = ["test", "work"];
    /// <summary>Web JSON with letters written as they are, so a page that shows an answer's body (a refusal) shows text.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly string _seed;
    private Dictionary<string, Data> _modes = [];

    public Lock Gate { get; } = new();
    public List<User> Users { get; private set; } = [];
    public List<Session> Sessions { get; } = [];

    /// <summary>Data both modes share (employee cards ...), filled from the seed's "shared" section.</summary>
    public SharedData Shared { get; private set; } = new();

    public Store(string seed)
    {
        _seed = seed;
        Reset();
    }

    /// <summary>Drops everything and loads seed.json again: users, and each mode's Data from "data".</summary>
    public void Reset()
    {
        lock (Gate)
        {
            var root = JsonNode.Parse(_seed)!;
            Users = root["users"].Deserialize<List<User>>(Json) ?? [];
            Sessions.Clear();
            Shared = root["shared"]?.Deserialize<SharedData>(Json) ?? new SharedData();
            _modes = Modes.ToDictionary(m => m, m => root["data"].Deserialize<Data>(Json) ?? new Data());
            foreach (var (mode, data) in _modes) data.Mode = mode;
        }
    }

    /// <summary>The data of a mode, or null for a mode the server does not know.</summary>
    public Data? For(string? mode) => mode is not null && _modes.TryGetValue(mode, out var data) ? data : null;

    /// <summary>
    /// Runs an endpoint's work under Gate for the bearer's session: 401 without a live session, 403 when the
    /// user's right on tab is below level (tab null: any signed-in user), 400 for an unknown mode. A request
    /// that names no mode works on the mode of the user's profile.
    /// </summary>
    public IResult Run(HttpContext http, string? tab, TabLevel level, string? mode, Func<Data, Session, IResult> work)
    {
        lock (Gate)
        {
            var session = Authenticate(http);
            if (session is null) return Results.Unauthorized();
            if (tab is not null && session.User.Level(tab) < level) return Fail(403, "Недостаточно прав для этого раздела.");
            var data = For(string.IsNullOrEmpty(mode) ? session.User.Mode : mode);
            return data is null ? Fail(400, $"Неизвестный режим: {mode}.") : work(data, session);
        }
    }

    /// <summary>An error as the client reads it: {"message"}.</summary>
    public static IResult Fail(int status, string message) => Results.Json(new { message }, Json, statusCode: status);

    public static long NextId<T>(IEnumerable<T> items, Func<T, long> id) => items.Select(id).DefaultIfEmpty().Max() + 1;

    /// <summary>Data of both modes. Areas add their shared state here, as in Data.</summary>
    public sealed partial class SharedData { }

    /// <summary>One mode's data. Areas add their state here (settable properties, so the seed fills them).</summary>
    public sealed partial class Data
    {
        [JsonIgnore] public string Mode { get; internal set; } = string.Empty;
    }
}

/// <summary>
/// A profile that can sign in. Change a user in place (sessions hold the object, so auth/me shows the
/// change); to remove one, remove its sessions too.
/// </summary>
public sealed partial class User
{
    public long Id { get; set; }
    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Mode { get; set; } = "test";
    public Dictionary<string, TabLevel> Rights { get; set; } = [];

    public TabLevel Level(string tab) => Rights.GetValueOrDefault(tab);
}

/// <summary>A signed-in session; signing out or revoking removes it from Store.Sessions.</summary>
public sealed class Session
{
    public Guid Id { get; } = Guid.NewGuid();
    public required User User { get; init; }
    public string AccessToken { get; set; } = string.Empty;
    public DateTimeOffset AccessTokenExpiresAtUtc { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastUsedAt { get; set; }
}
