/*
 * Data shapes for the old order form and the production services, plus two small HTTP clients.
 * Both clients share Mehtod's single static HttpClient and resolve each endpoint path against the
 * ip base address passed in. Requests are sent as JSON built from anonymous objects or lists.
 * Replies are read back into the record and result types defined here. Parameters reads the
 * surcharge percent from device preferences.
 */
using System.Collections;
using System.Net.Http.Json;

namespace BrireLor;

// Rows of the old order form (NewPage14) and its clients of the production services: IPUpload takes
// orders and sub-orders and shows the masters' board, IPMitso keeps the timed work queues.

public partial class NewPage14
{
    decimal Summa;
    readonly List<TimeFormGraf> TimeForma = new();
}

public class ListTovar { }

public class ITable
{
    public long Id { get; set; }
    public string? Type { get; set; }
    public string? name { get; set; }
    public int status { get; set; }
    public int dateseconds { get; set; }
}

/// <summary>
/// Inherits every ITable property and adds only Container.
/// </summary>
public class Masteracontainer : ITable
{
    public string? Container { get; set; }
}

/// <summary>
/// Base of the three queue records; DateList is nullable, so an entry may have no scheduled date.
/// </summary>
public abstract record Grafic
{
    public DateTime? DateList { get; set; }
    public int howmany { get; set; }
    public decimal Price { get; set; }
}

/// <summary>
/// `this with { }` creates a new record instance with the same property values. Setting properties
/// on the copy leaves the original unchanged.
/// </summary>
public record FormaGrafic : Grafic { public int id { get; set; } public FormaGrafic ToMain() => this with { }; }
public record MeltsGrafic : Grafic { public int id { get; set; } public MeltsGrafic ToMain() => this with { }; }
public record DiffuGrafic : Grafic { public int idDiffu { get; set; } public DiffuGrafic ToMain() => this with { }; }

public class TimeFormGraf
{
    public int arrayForma { get; set; }
    public DateTime dateTime { get; set; }
    public string IdTask { get; set; } = "";
    public string? NameTask { get; set; }
    public int xz { get; set; }
}

public class AddPodZakContGraf { public int howmany { get; set; } public decimal PriceCont { get; set; } }
public class AddPodZakCarGraf { public int howmany { get; set; } public decimal PriceCar { get; set; } }
public class PodZakazGraf { public string? Podpodzakaz { get; set; } }

public class PodZakazResult
{
    public bool flag { get; set; }
    public string message { get; set; } = "";
    public List<PodZakazGraf> Podzakaz { get; set; } = new();
}

public class ZakazResult { public string Message { get; set; } = ""; }

/// <summary>
/// Order surcharge in percent, kept in the preference "procent"; null when none is set.
/// </summary>
public class Parameters
{
    public decimal procent { get; set; }

    /// <summary>
    /// Returns null only when the key is absent. The preference is stored as a double and cast to
    /// decimal, so 12.5 becomes 12.5m.
    /// </summary>
    public static Parameters? GetParameters() =>
        Preferences.ContainsKey("procent") ? new Parameters { procent = (decimal)Preferences.Get("procent", 0d) } : null;
}

public class IndicatorMaster
{
    public List<IndicatorContainer> Containers { get; set; } = new();
    public List<IndicatorDrain> Containersdrain { get; set; } = new();
}

public class IndicatorContainer
{
    public long Id { get; set; }
    public string? Type { get; set; }
    public string? Name { get; set; }
    public int Status { get; set; }
    public int DateSeconds { get; set; }
}

public class IndicatorDrain { public string? TypeTask { get; set; } }

/// <summary>
/// Its one method uses Mehtod's shared HttpClient. GetFromJsonAsync throws on a non-success status
/// instead of returning null.
/// </summary>
public class M
{
    /// <summary>
    /// The masters' board: per master, the containers in work and the drained ones.
    /// </summary>
    public Task<List<IndicatorMaster>?> GetIndicatorMassterAsync(string ip) =>
        Mehtod.Http.GetFromJsonAsync<List<IndicatorMaster>>(new Uri(new Uri(ip), "api/master/indicator"));
}

public class Mehtod
{
    /// <summary>
    /// One client serves every call in this file, including M's, so it must not be disposed.
    /// </summary>
    internal static readonly HttpClient Http = new();

    // Next start of each queue and the pause between tasks, in seconds.
    public static DateTime TimeFormStart, TimeMeltStart, TimeDiffuStart;
    public static int FormPauseTime, MeltPauseTime;

    /// <summary>
    /// The body is serialised as JSON, and a non-success status throws before the reply is read. A
    /// JSON null reply returns null.
    /// </summary>
    static async Task<T?> PostAsync<T>(string ip, string path, object body)
    {
        var response = await Http.PostAsJsonAsync(new Uri(new Uri(ip), path), body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// The anonymous object's property names become the JSON field names, so renaming these
    /// parameters changes what the server receives.
    /// </summary>
    public Task<PodZakazResult?> AddPodZakaz(string? category, string? kolv, string? vosk, string? otdushka, string? container, string? fitil,
        IEnumerable? podzakaz, List<Masteracontainer> containers, List<Masteracontainer> items, List<int> masterdole, string ip, M m) =>
        PostAsync<PodZakazResult>(ip, "api/zakaz/podzakaz", new { category, kolv, vosk, otdushka, container, fitil, podzakaz, containers, items, masterdole });

    /// <summary>
    /// The sum is sent as a string, as given. The field names follow the parameter names, as in
    /// AddPodZakaz.
    /// </summary>
    public Task<ZakazResult?> AddZakaz(string? client, string? contact, string? date, string? delivery, string? summa, IEnumerable cont, IEnumerable car,
        IEnumerable melts, IEnumerable form, IEnumerable diffu, string? payment, IEnumerable podzakaz, string? comment, List<int> masterdole, string ip) =>
        PostAsync<ZakazResult>(ip, "api/zakaz/add", new { client, contact, date, delivery, summa, cont, car, melts, form, diffu, payment, podzakaz, comment, masterdole });

    /// <summary>
    /// Each of the three queue calls posts its list and expects back a list of the same record
    /// type.
    /// </summary>
    public Task<List<FormaGrafic>?> FormasFormTimePause(List<FormaGrafic> forms, string ip) => PostAsync<List<FormaGrafic>>(ip, "api/forma/timepause", forms);
    public Task<List<MeltsGrafic>?> MeltyMeltTimePause(List<MeltsGrafic> melts, string ip) => PostAsync<List<MeltsGrafic>>(ip, "api/melty/timepause", melts);
    public Task<List<DiffuGrafic>?> DiffufuDiffuTimePause(List<DiffuGrafic> diffus, string ip) => PostAsync<List<DiffuGrafic>>(ip, "api/diffu/timepause", diffus);
}
