/*
 * Employee client models: shared string codes with their Russian display texts, a list card whose
 * computed properties turn those codes into text, a details card that extends the list card with
 * personal, pay and access data, and separate payloads for saving, changing the access mode and
 * reporting a result. Status and access-mode texts come from exact string matches against
 * EmployeeClientValues, so any other code falls to a default branch. EmployeeMetadataModel and
 * TabAccessSelectionModel hold the choices a form offers, and a row's SelectedIndex points into
 * the shared level texts.
 */
namespace BrireLor.Models;

public static class EmployeeClientValues
{
    /// <summary>
    /// Codes are compared as exact, case-sensitive strings. WorkMode and TestMode feed
    /// AccessModeText, and the four status codes feed StatusText.
    /// </summary>
    public const string WorkMode = "work";
    public const string TestMode = "test";
    public const string Active = "active";
    public const string Vacation = "vacation";
    /// <summary>
    /// StatusText maps only these four codes. An unknown code is returned unchanged, and null
    /// becomes an empty string because null matches none of the constant patterns.
    /// </summary>
    public const string SickLeave = "sick_leave";
    public const string Dismissed = "dismissed";
    /// <summary>
    /// Employment format and salary type codes serve as defaults for the details and save models.
    /// </summary>
    public const string FullTime = "full_time";
    public const string PartTime = "part_time";
    public const string Monthly = "monthly";
    public const string Hourly = "hourly";

    /// <summary>Переводит внутренний код статуса в текст без дублирования в карточках и формах.</summary>
    public static string StatusText(string value) => value switch
    {
        Active => "Работает",
        Vacation => "В отпуске",
        SickLeave => "На больничном",
        Dismissed => "Уволен",
        _ => value ?? string.Empty
    };
}

/// <summary>Компактная карточка сотрудника для списка без паспортных данных.</summary>
public class EmployeeListModel
{
    public long Id { get; set; }
    public string EmployeeNumber { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    /// <summary>
    /// When Department is null or whitespace, PositionText shows Position alone. For example,
    /// Position "Мастер" with Department "Цех 2" gives "Мастер · Цех 2".
    /// </summary>
    public string? Department { get; set; }
    /// <summary>
    /// Defaults to Active, so a card created without data already reads "Работает";
    /// SaveEmployeeModel uses the same default.
    /// </summary>
    public string Status { get; set; } = EmployeeClientValues.Active;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public DateOnly HireDate { get; set; }
    public DateOnly? DismissalDate { get; set; }
    public bool HasApplicationAccess { get; set; }
    /// <summary>
    /// Null or any code other than work and test gives "Без профиля". This text is independent of
    /// HasApplicationAccess, so AccessText and AccessModeText are computed separately.
    /// </summary>
    public string? AccessMode { get; set; }

    /// <summary>Показывает статус сотрудника без английских кодов в интерфейсе.</summary>
    public string StatusText => EmployeeClientValues.StatusText(Status);
    /// <summary>Собирает должность и подразделение в одну строку для карточек списка.</summary>
    public string PositionText => string.IsNullOrWhiteSpace(Department) ? Position : $"{Position} · {Department}";
    /// <summary>Показывает, есть ли у сотрудника вход в приложение без раскрытия пароля.</summary>
    public string AccessText => HasApplicationAccess ? "Доступ к приложению включён" : "Без доступа к приложению";
    /// <summary>Показывает режим входа человеческим текстом вместо кода сервера.</summary>
    public string AccessModeText => AccessMode switch
    {
        EmployeeClientValues.WorkMode => "Рабочая база",
        EmployeeClientValues.TestMode => "Обучение в тестовой базе",
        _ => "Без профиля"
    };
}

/// <summary>Полная карточка для формы owner; пароль сюда намеренно не входит.</summary>
public class EmployeeDetailsModel : EmployeeListModel
{
    /// <summary>
    /// Inherits every list field, so StatusText, PositionText and the access texts also work on the
    /// details card.
    /// </summary>
    public DateOnly? BirthDate { get; set; }
    public string? Address { get; set; }
    public string? PassportSeries { get; set; }
    public string? PassportNumber { get; set; }
    public DateOnly? PassportIssueDate { get; set; }
    public string? PassportIssuedBy { get; set; }
    public string? PassportDepartmentCode { get; set; }
    public string? BirthPlace { get; set; }
    public string? RegistrationAddress { get; set; }
    /// <summary>
    /// New cards start full-time at a rate of 1.00 with a monthly salary, matching
    /// SaveEmployeeModel's defaults.
    /// </summary>
    public string EmploymentFormat { get; set; } = EmployeeClientValues.FullTime;
    public decimal WorkRate { get; set; } = 1.00m;
    public string SalaryType { get; set; } = EmployeeClientValues.Monthly;
    public decimal SalaryAmount { get; set; }
    public string? Inn { get; set; }
    public string? Snils { get; set; }
    public string? Notes { get; set; }
    public long? ProfileId { get; set; }
    public string? ProfileLogin { get; set; }
    public long Version { get; set; }
    public List<TabAccessAssignmentModel> TabAccess { get; set; } = [];
}

/// <summary>Полезная нагрузка создания/изменения сотрудника.</summary>
public class SaveEmployeeModel
{
    public long Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public DateOnly? BirthDate { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? PassportSeries { get; set; }
    public string? PassportNumber { get; set; }
    public DateOnly? PassportIssueDate { get; set; }
    public string? PassportIssuedBy { get; set; }
    public string? PassportDepartmentCode { get; set; }
    public string? BirthPlace { get; set; }
    public string? RegistrationAddress { get; set; }
    public string Position { get; set; } = string.Empty;
    public string? Department { get; set; }
    public DateOnly HireDate { get; set; }
    public DateOnly? DismissalDate { get; set; }
    public string Status { get; set; } = EmployeeClientValues.Active;
    public string EmploymentFormat { get; set; } = EmployeeClientValues.FullTime;
    public decimal WorkRate { get; set; } = 1.00m;
    public string SalaryType { get; set; } = EmployeeClientValues.Monthly;
    public decimal SalaryAmount { get; set; }
    public string? Inn { get; set; }
    public string? Snils { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Login and NewPassword exist only in this save payload; the details card carries ProfileLogin
    /// but no password field.
    /// </summary>
    public bool ApplicationAccess { get; set; }
    public string? Login { get; set; }
    public string? NewPassword { get; set; }
    public List<TabAccessAssignmentModel> TabAccess { get; set; } = [];
    public long Version { get; set; }
}

/// <summary>Справочники/ограничения, которые одинаково читает owner в этом модуле.</summary>
public class EmployeeMetadataModel
{
    /// <summary>
    /// These lists hold raw codes, which StatusText can turn into display text.
    /// </summary>
    public List<string> Statuses { get; set; } = [];
    public List<string> EmploymentFormats { get; set; } = [];
    public List<string> SalaryTypes { get; set; } = [];
    public List<ApplicationTabChoiceModel> ApplicationTabs { get; set; } = [];
}

/// <summary>Вкладка приложения для настройки прав; SortOrder задаёт порядок строк в карточке.</summary>
public class ApplicationTabChoiceModel
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>Строка прав в карточке сотрудника; SelectedIndex — уровень в порядке TabAccessLevel.</summary>
public class TabAccessSelectionModel
{
    /// <summary>
    /// Index 0 means hidden, 1 view and 2 edit. Levels returns this same static array for every
    /// row, so as an IList it is fixed-size, and a SelectedIndex outside 0..2 has no matching text.
    /// </summary>
    private static readonly string[] LevelTexts = ["Скрыта", "Просмотр", "Редактирование"];

    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public int SelectedIndex { get; set; }
    public IList<string> Levels => LevelTexts;
}

public class EmployeeOperationResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long? Id { get; set; }
    public string? EmployeeNumber { get; set; }
    /// <summary>
    /// Nullable, so a result can leave the access mode unset; the Id and EmployeeNumber fields work
    /// the same way.
    /// </summary>
    public string? AccessMode { get; set; }
}

public class ChangeEmployeeAccessModeModel
{
    /// <summary>
    /// Both modes default to empty. AccessModeText recognises only the work and test codes, so any
    /// other value there displays as "Без профиля".
    /// </summary>
    public string CurrentMode { get; set; } = string.Empty;
    public string TargetMode { get; set; } = string.Empty;
    public long Version { get; set; }
}
