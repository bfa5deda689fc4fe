namespace BrireLor.Models;

/// <summary>Только явно разрешённый профиль; пароль, токен и иные секреты допускать нельзя.</summary>
public sealed class MyAccountModel
{
    public long ProfileId { get; set; }
    public string? EmployeeNumber { get; set; }
    public string Login { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>Режим работы, который сообщает сервер, а не локальное UI-состояние клиента.</summary>
    public string Mode { get; set; } = string.Empty;
    /// <summary>
    /// Sections come from the server; an empty list means no sections are listed as allowed.
    /// </summary>
    public List<string> AllowedSections { get; set; } = [];
    public List<MyAccountSessionModel> Sessions { get; set; } = [];
    public string? Position { get; set; }
    public string? Department { get; set; }
    public string? Status { get; set; }
    public DateOnly? HireDate { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public bool CanEditContacts { get; set; }
}

/// <summary>Уникальный сеанс и его последние защищённые границы продления; токены не раскрываются.</summary>
public sealed class MyAccountSessionModel
{
    /// <summary>
    /// The Guid identifies a session without exposing its token; IsCurrent marks the session this
    /// client is using.
    /// </summary>
    public Guid Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Null when the session has not been used since it was created.
    /// </summary>
    public DateTimeOffset? LastUsedAt { get; set; }
    public bool IsCurrent { get; set; }
}
