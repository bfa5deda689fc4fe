// Part of the backend stand-in: employee cards with their sign-in profiles and tab rights (employees/*),
// work-service tasks under service contracts with their stages and documents (work-service-tasks/*), and
// the register of legal documents with its uploaded editions (document-registry/*).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<WorkServiceTask> WorkServiceTasks { get; set; } = [];
        public List<RegistryDocument> DocumentRegistry { get; set; } = [];
        public List<RegistryFile> RegistryFiles { get; set; } = [];
    }

    private static readonly Dictionary<string, string> TabGroups = new()
    {
        ["PR"] = "Склад и каталог", ["MR"] = "Склад и каталог", ["PS"] = "Склад и каталог", ["CP"] = "Склад и каталог",
        ["SA"] = "Продажи", ["SH"] = "Продажи", ["OR"] = "Продажи", ["CT"] = "Договоры и производство",
        ["MF"] = "Договоры и производство", ["CR"] = "Договоры и производство", ["AC"] = "Финансы", ["PU"] = "Финансы",
        ["WT"] = "Персонал", ["EM"] = "Персонал", ["SI"] = "Управление", ["AD"] = "Управление"
    };

    private sealed record TabRight(string Code, TabLevel Level);
    private sealed record AccessBody(bool ApplicationAccess, string? Login, string? NewPassword, List<TabRight>? TabAccess);
    private sealed record ModeBody(string? CurrentMode, string? TargetMode, long Version);
    private sealed record TaskStatusBody(string? Action, string? Comment, long Version);

    private static readonly Dictionary<string, (string From, string To, string Message)> TaskActions = new()
    {
        ["agree"] = ("draft", "agreed", "Задание согласовано."),
        ["start"] = ("agreed", "in_progress", "Исполнение начато."),
        ["acceptance"] = ("in_progress", "acceptance", "Задание передано на приёмку."),
        ["complete"] = ("acceptance", "completed", "Задание завершено."),
        ["reopen"] = ("cancelled", "draft", "Задание возвращено в черновик.")
    };

    public void MapStaff(WebApplication app)
    {
        app.MapGet("employees/reading", (HttpContext http, string? search, string? status) => Run(http, "EM", TabLevel.Read, null, (_, _) =>
            Results.Json(Shared.Employees
                // "Работают" asks for status=active: everyone not dismissed, staff on leave included.
                .Where(e => status is null || (status == "active" ? e.Status != "dismissed" : e.Status == status))
                .Where(e => string.IsNullOrWhiteSpace(search) || new[] { e.FullName, e.Position, e.Phone, e.EmployeeNumber, e.Department }
                    .Any(f => f?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .OrderBy(e => e.FullName)
                .Select(e => new
                {
                    e.Id, e.EmployeeNumber, e.FullName, e.Position, e.Department, e.Status, e.Phone, e.Email, e.HireDate, e.DismissalDate,
                    hasApplicationAccess = ProfileOf(e) is not null, accessMode = ProfileOf(e)?.Mode
                }), Json)));
        app.MapGet("employees/details/{id:long}", (HttpContext http, long id) => Run(http, "EM", TabLevel.Read, null, (_, _) =>
            Shared.Employees.Find(e => e.Id == id) is { } card ? Results.Json(Details(card), Json) : Fail(404, "Сотрудник не найден.")));
        app.MapGet("employees/metadata", (HttpContext http) => Run(http, "EM", TabLevel.Read, null, (_, _) => Results.Json(new
        {
            statuses = new[] { "active", "vacation", "sick_leave", "dismissed" },
            employmentFormats = new[] { "full_time", "part_time" },
            salaryTypes = new[] { "monthly", "hourly" },
            applicationTabs = TabNames.Select((t, i) => new { code = t.Key, name = t.Value, group = TabGroups[t.Key], sortOrder = i })
        }, Json)));
        app.MapPost("employees/save", (HttpContext http, JsonObject body) => Run(http, "EM", TabLevel.Edit, null, (_, _) => SaveEmployee(body)));
        app.MapPost("employees/{id:long}/access-mode", (HttpContext http, long id, ModeBody body) => Run(http, "EM", TabLevel.Edit, null, (_, _) =>
        {
            var card = Shared.Employees.Find(e => e.Id == id);
            if (card is null) return Fail(404, "Сотрудник не найден.");
            if (ProfileOf(card) is not { } user) return Fail(409, "У сотрудника нет профиля для входа.");
            if (body.TargetMode is not ("work" or "test")) return Fail(400, "Неизвестный режим доступа.");
            if (body.CurrentMode != user.Mode || body.Version != card.Version)
                return Fail(409, "Карточку сотрудника уже изменили. Обновите её и повторите.");
            user.Mode = body.TargetMode;
            // The person signs in again and works in the new mode from then on.
            Sessions.RemoveAll(s => s.User == user);
            card.Version++;
            return Results.Json(new
            {
                success = true, id = card.Id, employeeNumber = card.EmployeeNumber, accessMode = user.Mode,
                message = user.Mode == "work" ? "Сотрудник допущен к рабочей базе." : "Сотрудник возвращён в тестовый режим."
            }, Json);
        }));

        app.MapGet("work-service-tasks/reading", (HttpContext http, string? search, string? status, string? obligationType) =>
            Run(http, "WT", TabLevel.Read, null, (data, _) => Results.Json(data.WorkServiceTasks
                .Where(t => (status is null || t.Status == status) && (obligationType is null || t.ObligationType == obligationType))
                .Select(t => TaskJson(data, t))
                .Where(t => string.IsNullOrWhiteSpace(search) || new[] { "number", "title", "counterpartyName" }
                    .Any(f => ((string?)t[f])?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(t => (long)t["id"]!), Json)));
        app.MapGet("work-service-tasks/metadata", (HttpContext http) => Run(http, "WT", TabLevel.Read, null, (data, _) => Results.Json(new
        {
            contracts = from c in data.Contracts.Where(ServiceContract)
                        let party = data.Counterparties.Find(p => p.Id == c.CounterpartyId)
                        select new { c.Id, number = c.Number, counterpartyName = party?.Name, counterpartyType = party?.Type, contractDate = c.Date, contractCity = c.City },
            employees = Shared.Employees.Where(e => e.Status != "dismissed").OrderBy(e => e.FullName)
                .Select(e => new { e.Id, display = $"{e.FullName} · {e.Position}" })
        }, Json)));
        app.MapGet("work-service-tasks/details/{id:long}", (HttpContext http, long id) => Run(http, "WT", TabLevel.Read, null, (data, _) =>
            data.WorkServiceTasks.Find(t => t.Id == id) is { } task ? Results.Json(TaskJson(data, task), Json) : Fail(404, "Задание не найдено.")));
        app.MapPost("work-service-tasks/save", (HttpContext http, WorkServiceTask body) => Run(http, "WT", TabLevel.Edit, null, (data, _) => SaveTask(data, body)));
        app.MapPost("work-service-tasks/{id:long}/status", (HttpContext http, long id, TaskStatusBody body) => Run(http, "WT", TabLevel.Edit, null, (data, _) =>
        {
            var task = data.WorkServiceTasks.Find(t => t.Id == id);
            if (task is null) return Fail(404, "Задание не найдено.");
            if (body.Version != task.Version) return Fail(409, "Задание уже изменили. Обновите его и повторите.");
            var (from, to, message) = body.Action == "cancel"
                ? (task.Status is "completed" or "cancelled" ? "" : task.Status, "cancelled", "Задание отменено.")
                : TaskActions.GetValueOrDefault(body.Action ?? "");
            if (to is null || from != task.Status) return Fail(400, $"Действие недоступно для задания в статусе «{task.Status}».");
            if (body.Action == "acceptance") task.CompletionSummary = body.Comment;
            if (body.Action == "complete" && task.TotalAmount > 0)
            {
                // The accepted work is owed to the contractor: a payable under the task's contract.
                var contract = data.Contracts.Find(c => c.Id == task.ContractId);
                var payable = new AccountingOperation
                {
                    Type = "payable", Amount = task.TotalAmount, Date = DateOnly.FromDateTime(DateTime.Today), DueDate = task.PaymentDueDate,
                    CounterpartyId = contract?.CounterpartyId, ContractNumber = contract?.Number, Description = $"Задание {task.Number}: {task.Title}",
                    CategoryId = data.AccountingCategories.Find(c => c.Name == "Прочие расходы")?.Id
                };
                if (PostOperation(data, payable) is { } refused) return Fail(400, refused);
                task.PayableTransactionId = payable.Id;
            }
            if (body.Action == "complete") task.ActualCompletedDate = DateOnly.FromDateTime(DateTime.Today);
            if (body.Action == "cancel") task.CancelReason = body.Comment;
            task.Status = to;
            task.Version++;
            return Results.Json(new { success = true, message, id = task.Id, number = task.Number }, Json);
        }));
        app.MapGet("work-service-tasks/{id:long}/document", (HttpContext http, long id, string kind, bool signed) => Run(http, "WT", TabLevel.Read, null, (data, _) =>
        {
            var task = data.WorkServiceTasks.Find(t => t.Id == id);
            if (task is null) return Fail(404, "Задание не найдено.");
            var title = kind == "act" ? "Акт сдачи-приёмки" : "Задание";
            if (!signed) return Results.File(TaskPdf(data, task, title), "application/pdf", $"{title} {task.Number}.pdf");
            var file = kind == "act" ? task.SignedAct : task.SignedTask;
            return file is null ? Fail(404, "Подписанный документ ещё не загружен.")
                : Results.File(file, "application/pdf", $"{title} {task.Number} (подписан).pdf");
        }));
        app.MapPost("work-service-tasks/{id:long}/document", async (HttpContext http, long id) =>
        {
            var form = await http.Request.ReadFormAsync();
            var bytes = await ReadFileAsync(form.Files["file"]);
            return Run(http, "WT", TabLevel.Edit, null, (data, _) =>
            {
                var task = data.WorkServiceTasks.Find(t => t.Id == id);
                if (task is null) return Fail(404, "Задание не найдено.");
                if (bytes is null) return Fail(400, "Файл не передан.");
                if (form["kind"] == "act") task.SignedAct = bytes;
                else if (form["kind"] == "task") task.SignedTask = bytes;
                else return Fail(400, "Неизвестный вид документа.");
                return Results.Json(new { success = true, message = "Подписанный документ загружен.", id = task.Id, number = task.Number }, Json);
            });
        });

        app.MapGet("document-registry", (HttpContext http) => Run(http, "AD", TabLevel.Read, null, (data, _) =>
            Results.Json(data.DocumentRegistry.Select(d => new
            {
                d.Code, d.Title, section = d.Section ?? "", fileCount = data.RegistryFiles.Count(f => f.Code == d.Code)
            }), Json)));
        app.MapGet("document-registry/{code}/versions", (HttpContext http, string code) => Run(http, "AD", TabLevel.Read, null, (data, _) =>
            Results.Json(data.RegistryFiles.Where(f => f.Code == code).OrderByDescending(f => f.IsCurrent).ThenByDescending(f => f.Id), Json)));
        app.MapPost("document-registry/{code}/upload", async (HttpContext http, string code) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = form.Files["file"];
            var bytes = await ReadFileAsync(file);
            return Run(http, "AD", TabLevel.Edit, null, (data, _) =>
            {
                if (data.DocumentRegistry.All(d => d.Code != code)) return Fail(404, "Документ не найден в реестре.");
                string edition = form["edition"].ToString().Trim(), slot = form["slot"].ToString().Trim(), status = form["approvalStatus"].ToString();
                if (edition.Length == 0 || slot.Length == 0 || status is not ("approved" or "draft")) return Fail(400, "Укажите редакцию, тип файла и статус.");
                if (bytes is null) return Fail(400, "Файл не передан.");
                if (bytes.Length > 30 * 1024 * 1024) return Fail(400, "Файл больше 30 МБ.");
                // An approved edition becomes the current file of its slot; the one before stays as history.
                if (status == "approved")
                    foreach (var old in data.RegistryFiles.Where(f => f.Code == code && f.Slot == slot)) old.IsCurrent = false;
                var stored = new RegistryFile
                {
                    Id = NextId(data.RegistryFiles, f => f.Id), Code = code, Slot = slot, Edition = edition, ApprovalStatus = status,
                    IsCurrent = status == "approved", OriginalFilename = Path.GetFileName(file!.FileName), UploadedAt = DateTimeOffset.UtcNow,
                    Size = bytes.Length, Content = bytes
                };
                data.RegistryFiles.Add(stored);
                return Results.Json(stored, Json);
            });
        });
        app.MapGet("document-registry/files/{id:long}", (HttpContext http, long id) => Run(http, "AD", TabLevel.Read, null, (data, _) =>
            data.RegistryFiles.Find(f => f.Id == id) is { } file
                ? Results.File(file.Content, "application/octet-stream", file.OriginalFilename) : Fail(404, "Файл не найден.")));
    }

    private User? ProfileOf(Employee card) => card.ProfileId is { } id ? Users.Find(u => u.Id == id) : null;

    private JsonObject Details(Employee card)
    {
        var json = JsonSerializer.SerializeToNode(card, Json)!.AsObject();
        var user = ProfileOf(card);
        json["hasApplicationAccess"] = user is not null;
        json["accessMode"] = user?.Mode;
        json["profileLogin"] = user?.Login;
        json["tabAccess"] = JsonSerializer.SerializeToNode(user?.Rights.Select(r => new { code = r.Key, level = r.Value }) ?? [], Json);
        return json;
    }

    /// <summary>
    /// Creates or updates a card. With application access its profile is the user of the given login (linked
    /// when it exists, else created in test mode), and the tab rights sent become that user's whole rights.
    /// Without access, or once dismissed, the profile is removed, so that person can no longer sign in.
    /// </summary>
    private IResult SaveEmployee(JsonObject body)
    {
        var card = body.Deserialize<Employee>(Json)!;
        var access = body.Deserialize<AccessBody>(Json)!;
        var old = Shared.Employees.Find(e => e.Id == card.Id);
        if (card.Id != 0 && old is null) return Fail(404, "Сотрудник не найден.");
        if (old is not null && old.Version != card.Version) return Fail(409, "Карточку уже изменили. Обновите её и повторите сохранение.");
        if (string.IsNullOrWhiteSpace(card.FullName) || string.IsNullOrWhiteSpace(card.Position)) return Fail(400, "Укажите ФИО и должность сотрудника.");

        var login = access.Login?.Trim() ?? "";
        var withAccess = access.ApplicationAccess && card.Status != "dismissed";
        var user = withAccess ? Users.Find(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase)) : null;
        if (withAccess && user is null && (login.Length != 4 || !login.All(char.IsAsciiDigit))) return Fail(400, "Логин нового профиля должен состоять из 4 цифр.");
        if (withAccess && user is null && access.NewPassword is null) return Fail(400, "Укажите пароль нового профиля.");
        if (withAccess && access.NewPassword?.Length < 10) return Fail(400, "Пароль должен быть не короче 10 символов.");
        if (user is not null && Shared.Employees.Find(e => e.ProfileId == user.Id && e.Id != card.Id) is { } holder)
            return Fail(409, $"Логин «{user.Login}» уже привязан к карточке «{holder.FullName}».");

        if (old is null)
        {
            card.Id = NextId(Shared.Employees, e => e.Id);
            card.EmployeeNumber = $"С-{card.Id:000}";
            card.Version = 1;
            Shared.Employees.Add(card);
        }
        else
        {
            (card.EmployeeNumber, card.ProfileId, card.Version) = (old.EmployeeNumber, old.ProfileId, old.Version + 1);
            Shared.Employees[Shared.Employees.IndexOf(old)] = card;
        }
        if (withAccess)
        {
            if (user is null)
                Users.Add(user = new User { Id = NextId(Users, u => u.Id), Login = login, Name = card.FullName, Role = "employee", Mode = "test" });
            if (access.NewPassword is not null) user.Password = access.NewPassword;
            user.Rights = (access.TabAccess ?? []).Where(r => TabNames.ContainsKey(r.Code) && r.Level > TabLevel.Hidden)
                .ToDictionary(r => r.Code, r => (TabLevel)Math.Min((int)r.Level, (int)TabLevel.Edit));
            card.ProfileId = user.Id;
        }
        else if (ProfileOf(card) is { } removed)
        {
            Users.Remove(removed);
            Sessions.RemoveAll(s => s.User == removed);
            card.ProfileId = null;
        }
        return Results.Json(new { success = true, message = "Карточка сотрудника сохранена.", id = card.Id, employeeNumber = card.EmployeeNumber, accessMode = ProfileOf(card)?.Mode }, Json);
    }

    private static bool ServiceContract(Contract c) => c.Type == "Услуги/подряд" && c.Status == "Действует";

    private JsonObject TaskJson(Data data, WorkServiceTask task)
    {
        var json = JsonSerializer.SerializeToNode(task, Json)!.AsObject();
        var contract = data.Contracts.Find(c => c.Id == task.ContractId);
        json["contractNumber"] = contract?.Number ?? "";
        json["counterpartyName"] = data.Counterparties.Find(p => p.Id == contract?.CounterpartyId)?.Name ?? "";
        json["responsibleEmployeeName"] = Shared.Employees.Find(e => e.Id == task.ResponsibleEmployeeId)?.FullName;
        json["hasSignedTask"] = task.SignedTask is not null;
        json["hasSignedAct"] = task.SignedAct is not null;
        return json;
    }

    /// <summary>Creates a draft or updates a task; the checks are the form's own, repeated.</summary>
    private IResult SaveTask(Data data, WorkServiceTask task)
    {
        var old = data.WorkServiceTasks.Find(t => t.Id == task.Id);
        if (task.Id != 0 && old is null) return Fail(404, "Задание не найдено.");
        if (old is not null && old.Version != task.Version) return Fail(409, "Задание уже изменили. Обновите его и повторите сохранение.");
        var error = data.Contracts.Find(c => c.Id == task.ContractId) is not { } contract || !ServiceContract(contract) && old?.ContractId != contract.Id
                ? "Выберите действующий договор."
            : string.IsNullOrWhiteSpace(task.Title) || string.IsNullOrWhiteSpace(task.Subject) ? "Укажите название и предмет задания."
            : string.IsNullOrWhiteSpace(task.PaymentTerms) || string.IsNullOrWhiteSpace(task.TransferMethod) ? "Укажите порядок оплаты и способ передачи результата."
            : task.TotalAmount <= 0 ? "Общая стоимость должна быть больше нуля."
            : task.InspectionDays is < 1 or > 60 ? "Срок проверки должен быть от 1 до 60 дней."
            : task.ObligationType == "mixed" && decimal.Round(task.WorkAmount + task.ServiceAmount, 2) != decimal.Round(task.TotalAmount, 2)
                ? "Для смешанного задания суммы работ и услуг должны совпадать с общей стоимостью."
            : task.AdvertisingReward < 0 || task.AdvertisingBudget < 0 ? "Вознаграждение и рекламный бюджет должны быть неотрицательными числами."
            : null;
        if (error is not null) return Fail(400, error);
        if (old is null)
        {
            task.Id = NextId(data.WorkServiceTasks, t => t.Id);
            (task.Number, task.Status, task.Version) = ($"З-{task.Id:000}", "draft", 1);
            data.WorkServiceTasks.Add(task);
        }
        else
        {
            (task.Number, task.Status, task.Version, task.ActualCompletedDate, task.CancelReason, task.SignedTask, task.SignedAct) =
                (old.Number, old.Status, old.Version + 1, old.ActualCompletedDate, old.CancelReason, old.SignedTask, old.SignedAct);
            data.WorkServiceTasks[data.WorkServiceTasks.IndexOf(old)] = task;
        }
        return Results.Json(new { success = true, message = old is null ? "Задание создано." : "Задание сохранено.", id = task.Id, number = task.Number }, Json);
    }

    private static async Task<byte[]?> ReadFileAsync(IFormFile? file)
    {
        if (file is null) return null;
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>The task or its act as a one-page PDF (a plain stand-in for the document renderer).</summary>
    private byte[] TaskPdf(Data data, WorkServiceTask task, string title)
    {
        var json = TaskJson(data, task);
        string[] lines =
        [
            $"{title} № {task.Number}", $"Договор № {json["contractNumber"]} · {json["counterpartyName"]}", task.Title, task.Subject,
            $"Сроки: {task.StartDate:dd.MM.yyyy} – {task.DueDate:dd.MM.yyyy}", $"Стоимость: {task.TotalAmount:0.00} руб.",
            $"Оплата: {task.PaymentTerms}", $"Передача результата: {task.TransferMethod}",
            title == "Задание" ? $"Приёмка: {task.InspectionDays} дн." : $"Результат: {task.CompletionSummary}"
        ];
        return Pdf(lines.Select(l => l ?? ""));
    }

}

public sealed partial class Employee
{
    public DateOnly? DismissalDate { get; set; }
    public DateOnly? BirthDate { get; set; }
    public string? Address { get; set; }
    public string? PassportSeries { get; set; }
    public string? PassportNumber { get; set; }
    public DateOnly? PassportIssueDate { get; set; }
    public string? PassportIssuedBy { get; set; }
    public string? PassportDepartmentCode { get; set; }
    public string? BirthPlace { get; set; }
    public string? RegistrationAddress { get; set; }
    public string EmploymentFormat { get; set; } = "full_time";
    public decimal WorkRate { get; set; } = 1m;
    public string SalaryType { get; set; } = "monthly";
    public decimal SalaryAmount { get; set; }
    public string? Inn { get; set; }
    public string? Snils { get; set; }
    public string? Notes { get; set; }
    /// <summary>Bumped by every save and mode change; a save or mode change from an older copy is refused.</summary>
    public long Version { get; set; } = 1;
}

/// <summary>
/// A technical task (задание) for works or services under a service contract: draft → agreed → in_progress →
/// acceptance → completed, or cancelled (and back to draft). The signed task and act are uploaded PDFs.
/// </summary>
public sealed class WorkServiceTask
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Status { get; set; } = "draft";
    public long Version { get; set; }
    public long ContractId { get; set; }
    public long? ResponsibleEmployeeId { get; set; }
    public string ObligationType { get; set; } = "service";
    public string Title { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string? Purpose { get; set; }
    public string? WorkResults { get; set; }
    public string? ServicesDescription { get; set; }
    public string? TechnicalRequirements { get; set; }
    public string? QualityCriteria { get; set; }
    public string? SourceFiles { get; set; }
    public string? ReportingRequirements { get; set; }
    public string? PerformanceIndicators { get; set; }
    public string? Stages { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly DueDate { get; set; }
    public string? StartConditions { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal WorkAmount { get; set; }
    public decimal ServiceAmount { get; set; }
    public string? TaxTerms { get; set; }
    public string PaymentType { get; set; } = "postpayment";
    public string PaymentTerms { get; set; } = string.Empty;
    public string TransferMethod { get; set; } = string.Empty;
    public DateOnly? PaymentDueDate { get; set; }
    public string? ReimbursableExpenses { get; set; }
    public string? AcceptanceCriteria { get; set; }
    public int InspectionDays { get; set; } = 5;
    public string? CorrectionProcedure { get; set; }
    public string? ConfirmationDocuments { get; set; }
    public string? IntellectualPropertyTerms { get; set; }
    public string? SourceFormats { get; set; }
    public string? PreexistingComponents { get; set; }
    public string? ThirdPartyMaterials { get; set; }
    public string? PortfolioPermission { get; set; }
    public string? CustomerMaterials { get; set; }
    public string? DigitalAccess { get; set; }
    public string? ReturnProcedure { get; set; }
    public string? InformationSecurity { get; set; }
    public string? Subcontractors { get; set; }
    public string? AdvertisingTerms { get; set; }
    public decimal? AdvertisingReward { get; set; }
    public decimal? AdvertisingBudget { get; set; }
    public string? AdvertisingBudgetControl { get; set; }
    public string? PersonalDataTerms { get; set; }
    public string? Licenses { get; set; }
    public string? SpecialConditions { get; set; }
    public string? CompletionSummary { get; set; }
    public string? AcceptanceNotes { get; set; }
    public DateOnly? ActualCompletedDate { get; set; }
    public long? PayableTransactionId { get; set; }
    [JsonIgnore] public string? CancelReason { get; set; }
    [JsonIgnore] public byte[]? SignedTask { get; set; }
    [JsonIgnore] public byte[]? SignedAct { get; set; }
}

/// <summary>A document of the legal register (seeded: the app has no list of its own).</summary>
public sealed class RegistryDocument
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Section { get; set; }
}

/// <summary>An uploaded file of a register document: an edition of its main text or of an annex (Slot).</summary>
public sealed class RegistryFile
{
    public long Id { get; set; }
    [JsonIgnore] public string Code { get; set; } = string.Empty;
    public string Slot { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public string ApprovalStatus { get; set; } = "draft";
    public bool IsCurrent { get; set; }
    public string OriginalFilename { get; set; } = string.Empty;
    public DateTimeOffset UploadedAt { get; set; }
    public long Size { get; set; }
    [JsonIgnore] public byte[] Content { get; set; } = [];
}
