// Part of the backend stand-in: the personal account (my-account/*) and the desktop notifications
// (application-notifications/*) of the signed-in user.
namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class SharedData
    {
        public List<Employee> Employees { get; set; } = [];
    }

    public sealed partial class Data
    {
        public List<AppNotification> Notifications { get; set; } = [];
    }

    /// <summary>Records an event of a section ("orders", "purchases") that the app's poller shows.</summary>
    public static void Notify(Data data, string section, string title, string message) =>
        data.Notifications.Add(new AppNotification(NextId(data.Notifications, n => n.Id), section, title, message, DateTimeOffset.UtcNow));

    private static readonly Dictionary<string, string> TabNames = new()
    {
        ["PR"] = "Каталог", ["MR"] = "Склад расходников", ["PS"] = "Остатки", ["CP"] = "Состав свечей",
        ["SA"] = "Продажи", ["SH"] = "Отгрузки", ["OR"] = "Заказы", ["CT"] = "Договоры",
        ["MF"] = "Контрактное производство", ["CR"] = "Сверка остатков", ["AC"] = "Бухгалтерия",
        ["PU"] = "Закупки", ["WT"] = "Задания", ["EM"] = "Сотрудники", ["SI"] = "Сайт", ["AD"] = "Администрирование"
    };

    private sealed record ContactsBody(string? Phone, string? Email);
    private sealed record PasswordBody(string? CurrentPassword, string? NewPassword, string? Confirmation);

    public void MapAccount(WebApplication app)
    {
        app.MapGet("my-account", (HttpContext http) => Run(http, null, TabLevel.Hidden, null, (_, session) =>
        {
            var user = session.User;
            var card = Shared.Employees.Find(e => e.ProfileId == user.Id);
            return Results.Json(new
            {
                profileId = user.Id,
                employeeNumber = card?.EmployeeNumber,
                login = user.Login,
                displayName = user.Name,
                mode = user.Mode,
                allowedSections = user.Rights.Where(r => r.Value >= TabLevel.Read).Select(r => TabNames.GetValueOrDefault(r.Key, r.Key)),
                sessions = Sessions.Where(s => s.User == user)
                    .Select(s => new { id = s.Id, createdAt = s.CreatedAt, lastUsedAt = s.LastUsedAt, isCurrent = s == session }),
                position = card?.Position,
                department = card?.Department,
                status = card?.Status,
                hireDate = card?.HireDate,
                phone = card?.Phone,
                email = card?.Email,
                canEditContacts = card is not null
            }, Json);
        }));
        app.MapPut("my-account/contacts", (HttpContext http, ContactsBody body) => Run(http, null, TabLevel.Hidden, null, (_, session) =>
        {
            var card = Shared.Employees.Find(e => e.ProfileId == session.User.Id);
            if (card is null) return Fail(409, "К аккаунту не привязана карточка сотрудника.");
            card.Phone = string.IsNullOrWhiteSpace(body.Phone) ? null : body.Phone.Trim();
            card.Email = string.IsNullOrWhiteSpace(body.Email) ? null : body.Email.Trim();
            return Results.NoContent();
        }));
        app.MapPost("my-account/change-password", (HttpContext http, PasswordBody body) => Run(http, null, TabLevel.Hidden, null, (_, session) =>
        {
            if (body.CurrentPassword != session.User.Password) return Fail(400, "Текущий пароль указан неверно.");
            if (body.NewPassword != body.Confirmation) return Fail(400, "Новый пароль и подтверждение не совпадают.");
            if ((body.NewPassword ?? "").Length < 12) return Fail(400, "Новый пароль должен быть не короче 12 символов.");
            session.User.Password = body.NewPassword!;
            // Other devices have to sign in again with the new password.
            Sessions.RemoveAll(s => s.User == session.User && s != session);
            return Results.NoContent();
        }));
        app.MapPost("my-account/sessions/{id:guid}/revoke", (HttpContext http, Guid id) => Run(http, null, TabLevel.Hidden, null, (_, session) =>
        {
            var target = Sessions.Find(s => s.Id == id && s.User == session.User);
            if (target is null) return Fail(404, "Сеанс не найден.");
            if (target == session) return Fail(400, "Текущий сеанс завершается выходом из профиля.");
            Sessions.Remove(target);
            return Results.NoContent();
        }));
        app.MapPost("my-account/sessions/revoke-others", (HttpContext http) => Run(http, null, TabLevel.Hidden, null, (_, session) =>
        {
            Sessions.RemoveAll(s => s.User == session.User && s != session);
            return Results.NoContent();
        }));
        app.MapGet("application-notifications/{section}", (HttpContext http, string section, string? mode, long afterId) =>
        {
            var tab = section switch { "orders" => "OR", "purchases" => "PU", _ => null };
            if (tab is null) return Fail(404, "Неизвестный раздел уведомлений.");
            return Run(http, tab, TabLevel.Read, mode, (data, _) =>
            {
                var events = data.Notifications.Where(n => n.Section == section).ToList();
                return Results.Json(new
                {
                    lastId = events.Select(n => n.Id).DefaultIfEmpty().Max(),
                    items = events.Where(n => n.Id > afterId)
                        .Select(n => new { id = n.Id, title = n.Title, message = n.Message, createdAt = n.CreatedAt })
                }, Json);
            });
        });
    }
}

/// <summary>An employee card; a card linked to a profile (ProfileId = User.Id) is that user's account data.</summary>
public sealed partial class Employee
{
    public long Id { get; set; }
    public string EmployeeNumber { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    public string? Department { get; set; }
    public string Status { get; set; } = "active";
    public DateOnly HireDate { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public long? ProfileId { get; set; }
}

public sealed record AppNotification(long Id, string Section, string Title, string Message, DateTimeOffset CreatedAt);
