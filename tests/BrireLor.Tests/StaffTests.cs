/*
 * Exercises the employee screens, the work-service task screens and the document register through
 * the host driver, and checks the store after each action. Employee tests read and write
 * `Store.Shared.Employees` and `Store.Users`: card saves create, update or delete sign-in
 * profiles, and the profile's rights decide which menu pages appear after sign-in. Task tests seed
 * a counterparty with contracts in the work data, then drive a task from creation through its
 * statuses, checking the accounting payable written on completion and a PDF download and signed
 * upload. Register tests upload several editions of one document and check which one stays
 * current.
 */
using System.Net.Http.Json;
using BrireLor.Backend;
using BrireLor.Host;
using Xunit;

namespace BrireLor.Tests;

/// <summary>Employees (list, card, sign-in profile, rights, access mode), work-service tasks and the document register.</summary>
public class StaffTests : AppTest
{
    /// <summary>
    /// The option list appended to each access-list row's picker label. `Right` uses it to address
    /// a row's picker by its current level.
    /// </summary>
    const string Levels = "{Скрыта | Просмотр | Редактирование}";

    /// <summary>The pending alert's text, answered with ОК (or the given answer).</summary>
    string Said(string answer = "ОК")
    {
        // When no dialog is open, a placeholder text is returned, but the answer is still sent.
        var text = Ui.Dialog?.ToString() ?? "(нет диалога)";
        Ui.Answer(answer);
        return text;
    }

    /// <summary>Rows of the access list follow the metadata: PR MR PS CP SA SH OR CT MF CR AC PU WT EM SI AD.</summary>
    void Right(int row, string from, string to) => Ui.Pick($"AccessList#{row}/{from} {Levels}", to);

    /// <summary>
    /// Adds a card to the shared employees under `Store.Gate`. The next id is the current count
    /// plus one. For example, one seeded card makes the first added card id 2.
    /// </summary>
    static Employee AddEmployee(string name, string status, long? profileId = null)
    {
        lock (Store.Gate)
        {
            var card = new Employee { Id = Store.Shared.Employees.Count + 1, FullName = name, Position = "Продавец", Status = status, ProfileId = profileId };
            Store.Shared.Employees.Add(card);
            return card;
        }
    }

    /// <summary>
    /// Searches the staff list for the name and opens the first match.
    /// </summary>
    HostDriver OpenCard(string name)
    {
        Open("Сотрудники");
        Ui.Set("SearchEntry", name);
        Ui.Tap("EmployeesCollection#0");
        return Ui;
    }

    [Fact]
    public void ListsTheStaffByStatusAndSearch()
    {
        AddEmployee("Орлова Вера", "vacation");
        AddEmployee("Белов Игорь", "dismissed");
        Open("Сотрудники");
        // Two added cards plus the seeded one make 3.
        Assert.Contains("CountLabel: 3 сотрудника", Ui.Show());
        // «Работают» keeps staff on leave; only the dismissed drop out.
        Ui.Tap("ActiveButton");
        // The "working" filter keeps the employee on vacation, so only the dismissed one drops
        // out: 2.
        Assert.Contains("CountLabel: 2 сотрудника", Ui.Show());
        Assert.Contains("В отпуске", Ui.Show());
        Ui.Tap("DismissedButton");
        Assert.Contains("Белов Игорь", Ui.Show());
        Ui.Tap("AllButton");
        Ui.Set("SearchEntry", "директор");
        // The search also matches the position, so "директор" finds only the seeded director, who
        // works in the work base.
        Assert.Contains("CountLabel: 1 сотрудник", Ui.Show());
        Assert.Contains("Рабочая база", Ui.Show());
    }

    [Fact]
    public void CreatesAnEmployeeWhoThenSignsInWithTheRightsGiven()
    {
        Open("Сотрудники");
        Ui.Tap("AddButton");
        Ui.Set("FullNameEntry", "Кузнецова Мария Олеговна");
        Ui.Set("PositionEntry", "Мастер");
        Ui.Set("SalaryEntry", "65000");
        Ui.Check("ApplicationAccessSwitch", true);
        Ui.Set("LoginEntry", "2041");
        Ui.Set("PasswordEntry", "мастер-2026-пароль");
        // The access rows follow the order in `Right`'s summary. Row 4 is SA and row 6 is OR,
        // which gives `SA = Edit` and `OR = Read`.
        Right(4, "Скрыта", "Редактирование");
        Right(6, "Скрыта", "Просмотр");
        Ui.Tap("SaveButton");
        Assert.Contains("Карточка сотрудника сохранена.", Said());
        // The new card gets the next personnel number, С-002.
        Assert.Contains("NumberLabel: С-002", Ui.Show());

        var card = Store.Shared.Employees.Single(e => e.FullName == "Кузнецова Мария Олеговна");
        var user = Store.Users.Single(u => u.Id == card.ProfileId);
        Assert.Equal(("2041", "test", 65000m), (user.Login, user.Mode, card.SalaryAmount));
        // A new profile starts in the "test" mode. Its rights hold only the tabs that are not
        // hidden.
        Assert.Equal(new Dictionary<string, TabLevel> { ["SA"] = TabLevel.Edit, ["OR"] = TabLevel.Read }, user.Rights);

        Ui.Back();
        // Back in the list, the new card shows as training in the test base.
        Assert.Contains("Обучение в тестовой базе", Ui.Show());
        Ui.Open("Выйти из профиля");
        SignIn("2041", "мастер-2026-пароль");
        // After signing in as the new user, the menu holds only the pages those two rights open,
        // plus the user's own name and sign-out.
        Assert.Equal(["Главная", "Продажи", "Регистрация продажи", "Заказы", "Транспортные компании", "Кузнецова Мария Олеговна", "Выйти из профиля"], Ui.Pages());
    }

    [Fact]
    public void SavingTheOwnCardRereadsTheProfileSoTheMenuFollowsTheNewRights()
    {
        OpenCard("Иванов");
        Assert.Contains("LoginEntry: \"admin\"", Ui.Show());
        // The access-mode panel is not shown on the signed-in user's own card.
        Assert.DoesNotContain("ModeManagementPanel", Ui.Show());
        Right(4, "Редактирование", "Скрыта");
        Ui.Tap("SaveButton");
        Said();
        // Hiding SA removes the key from the stored rights instead of storing it as hidden.
        Assert.DoesNotContain("SA", Store.Users.Single(u => u.Login == "admin").Rights.Keys);
        // Saving one's own card rereads the profile, so the menu drops "Продажи" at once while
        // "Сотрудники" stays.
        Assert.DoesNotContain("Продажи", Ui.Pages());
        Assert.Contains("Сотрудники", Ui.Pages());
    }

    [Fact]
    public async Task AdmitsAnEmployeeToTheWorkBaseAndEndsTheirSessions()
    {
        AddEmployee("Смирнова Ирина", "active", profileId: 2);
        // Signs the manager in over HTTP so a session of user 2 exists before the mode change.
        using (var client = new HttpClient { BaseAddress = ServerAddress })
            (await client.PostAsJsonAsync("auth/login", new { login = "manager", password = ManagerPassword })).EnsureSuccessStatusCode();
        OpenCard("Смирнова");
        Assert.Contains("AccessModeLabel: Тестовая база — обучение", Ui.Show());
        Ui.Tap("ModeChangeButton");
        Assert.Contains("Допуск к рабочей базе", Said("Допустить"));
        Assert.Contains("Сотрудник допущен к рабочей базе.", Said());
        Assert.Contains("AccessModeLabel: Рабочая база", Ui.Show());
        // Admitting switches the profile's mode to "work" and ends every session of that user.
        Assert.Equal("work", Store.Users.Single(u => u.Id == 2).Mode);
        Assert.DoesNotContain(Store.Sessions, s => s.User.Id == 2);
    }

    [Fact]
    public void AnEmptyNameIsRefusedAndNothingIsStored()
    {
        Open("Сотрудники");
        Ui.Tap("AddButton");
        Ui.Set("PositionEntry", "Мастер");
        // With no full name the save is refused, and only the seeded card remains.
        Ui.Tap("SaveButton");
        Assert.Contains("Укажите ФИО и должность сотрудника.", Said());
        Assert.Single(Store.Shared.Employees);
    }

    [Fact]
    public void DismissalRemovesTheSignInProfile()
    {
        AddEmployee("Смирнова Ирина", "active", profileId: 2);
        OpenCard("Смирнова");
        Ui.Pick("StatusPicker", "Уволен");
        // Choosing "Уволен" switches application access off on the form.
        Assert.Contains("ApplicationAccessSwitch: off", Ui.Show());
        Ui.Tap("SaveButton");
        Said();
        // Saving the dismissal deletes the linked user and clears the card's `ProfileId`.
        Assert.DoesNotContain(Store.Users, u => u.Login == "manager");
        Assert.Null(Store.Shared.Employees.Single(e => e.FullName == "Смирнова Ирина").ProfileId);
    }

    [Fact]
    public void ThePlusOfTheStaffAndTaskListsFollowsTheSignedInUser()
    {
        // Gives the manager read access to the staff and task tabs, so both pages open for the
        // manager but without edit rights.
        lock (Store.Gate) foreach (var tab in new[] { "EM", "WT" }) Store.Users.Single(u => u.Login == "manager").Rights[tab] = TabLevel.Read;
        Open("Сотрудники");
        Ui.Open("Выйти из профиля");
        Ui.Set("LoginEntry", "manager");
        Ui.Set("PasswordEntry", ManagerPassword);
        Ui.Tap("LoginButton");
        Ui.Open("Задания");
        Ui.Open("Сотрудники");
        // Under the manager, the staff list shows no add button.
        Assert.DoesNotContain("AddButton", Ui.Show());
        Ui.Open("Выйти из профиля");
        Ui.Set("LoginEntry", "admin");
        Ui.Set("PasswordEntry", AdminPassword);
        Ui.Tap("LoginButton");
        Ui.Open("Задания");
        // After signing back in as admin, the task list shows the add button again. The pages
        // follow the signed-in user and do not keep the manager's view.
        Assert.Contains("AddButton", Ui.Show());
    }

    [Fact]
    public void ALoginThatAnotherCardHasIsRefused()
    {
        AddEmployee("Смирнова Ирина", "active");
        OpenCard("Смирнова");
        Ui.Check("ApplicationAccessSwitch", true);
        Ui.Set("LoginEntry", "admin");
        Ui.Tap("SaveButton");
        // The refusal names the card that already uses the login, and the new card gets no
        // profile.
        Assert.Contains("Логин «admin» уже привязан к карточке «Иванов Пётр Сергеевич».", Said());
        Assert.Null(Store.Shared.Employees.Single(e => e.FullName == "Смирнова Ирина").ProfileId);
    }

    // ---- work-service tasks ----

    static void AddServiceContract()
    {
        // One counterparty with a services contract and a commission contract. Only the services
        // contract is offered for tasks, as the picker check in the creation test shows.
        lock (Store.Gate)
        {
            var data = Store.For("work")!;
            data.Counterparties.Add(new Counterparty { Id = 1, Type = "ИП", Name = "ИП Соколова Анна" });
            data.Contracts.Add(new Contract { Id = 1, CounterpartyId = 1, Number = "У-7", Type = "Услуги/подряд", Status = "Действует" });
            data.Contracts.Add(new Contract { Id = 2, CounterpartyId = 1, Number = "К-1", Type = "Комиссия", Status = "Действует" });
        }
    }

    /// <summary>
    /// Fills every required task field. The total can be overridden for the validation cases.
    /// </summary>
    void FillTask(string total = "24000")
    {
        Ui.Pick("ContractPicker", "№ У-7 · ИП Соколова Анна");
        Ui.Set("TitleEntry", "Фотосъёмка каталога");
        Ui.Set("SubjectEditor", "Предметная съёмка 40 свечей");
        Ui.Set("TransferEntry", "Электронно и по акту");
        Ui.Set("TotalAmountEntry", total);
        Ui.Set("PaymentTermsEditor", "100% после акта");
    }

    /// <summary>
    /// Creates a saved task and acknowledges its confirmation, leaving the driver on the new task's
    /// card.
    /// </summary>
    HostDriver NewTask()
    {
        AddServiceContract();
        Open("Задания");
        Ui.Tap("AddButton");
        FillTask();
        Ui.Tap("SaveButton");
        Said();
        return Ui;
    }

    /// <summary>
    /// The only task in the work data. It is read without taking `Store.Gate`.
    /// </summary>
    WorkServiceTask StoredTask => Store.For("work")!.WorkServiceTasks.Single();

    [Fact]
    public void CreatesATaskUnderAServiceContract()
    {
        AddServiceContract();
        Open("Задания");
        Ui.Tap("AddButton");
        Assert.Contains("ContractPicker: — {№ У-7 · ИП Соколова Анна}", Ui.Show());
        FillTask();
        Ui.Pick("EmployeePicker", "Иванов Пётр Сергеевич · Директор");
        Ui.Tap("SaveButton");
        Assert.Contains("Задание создано.", Said());
        Assert.Contains("NumberLabel: № З-001", Ui.Show());
        Assert.Contains("NextStatusButton: [Согласовать задание]", Ui.Show());
        var task = StoredTask;
        // A default task is a service-type draft. The whole total goes to the service amount,
        // payment is after completion, and the picked employee (id 1) is responsible.
        Assert.Equal(("draft", "service", 24000m, 24000m, "postpayment", 1L), (task.Status, task.ObligationType, task.TotalAmount, task.ServiceAmount, task.PaymentType, task.ResponsibleEmployeeId));

        Ui.Back();
        var list = Ui.Show();
        Assert.Contains("CountLabel: 1 задание", list);
        Assert.Contains("Договор № У-7 · ИП Соколова Анна", list);
        Assert.Contains("Иванов Пётр Сергеевич", list);
    }

    [Theory]
    [InlineData("Работы и услуги", "24000", "20000", "Для смешанного задания суммы работ и услуг должны совпадать с общей стоимостью.")]
    [InlineData("Работы", "0", "", "Общая стоимость должна быть больше нуля.")]
    public void AMixedTaskMustSplitItsTotalAndATotalMustBePositive(string type, string total, string work, string message)
    {
        AddServiceContract();
        Open("Задания");
        Ui.Tap("AddButton");
        // "Работы и услуги" needs the work and service amounts to add up to the total. Work of
        // 20000 out of 24000 fails. A zero total fails for any type.
        Ui.Pick("TypePicker", type);
        FillTask(total);
        if (work.Length > 0) Ui.Set("WorkAmountEntry", work);
        Ui.Tap("SaveButton");
        Assert.Contains(message, Said());
        Assert.Empty(Store.For("work")!.WorkServiceTasks);
    }

    [Fact]
    public void ATaskGoesThroughItsStagesToCompletion()
    {
        NewTask();
        Ui.Tap("NextStatusButton");
        // Each status step asks "Да" and then shows a result notice.
        Said("Да");
        Assert.Contains("Задание согласовано.", Said());
        Ui.Tap("NextStatusButton");
        Said("Да");
        Said();
        Assert.DoesNotContain("ActPanel", Ui.Show());
        // Passing the task to acceptance asks for a completion summary first. The act panel
        // appears only after that step.
        Ui.Tap("Передать на приёмку");
        Ui.Answer("Сняты 40 свечей");
        Said("Да");
        Said();
        Assert.Contains("ActPanel", Ui.Show());
        Ui.Tap("Завершить задание");
        Said("Да");
        Assert.Contains("Задание завершено.", Said());
        var shown = Ui.Show();
        Assert.Contains("StatusLabel: Завершено", shown);
        Assert.DoesNotContain("NextStatusButton", shown);
        Assert.DoesNotContain("CancelTaskButton", shown);
        Assert.Equal(("completed", "Сняты 40 свечей"), (StoredTask.Status, StoredTask.CompletionSummary));
        Assert.NotNull(StoredTask.ActualCompletedDate);
        var payable = Store.For("work")!.AccountingOperations.Single();
        // Completing the task books a payable of the full 24000 against counterparty 1 under
        // contract У-7. The card names that operation's number.
        Assert.Equal(("payable", 24000m, 1L, "У-7"), (payable.Type, payable.Amount, payable.CounterpartyId!.Value, payable.ContractNumber));
        Assert.Contains($"PaymentStateLabel: Оплата начислена в бухгалтерии: операция № {payable.Id}", shown);
    }

    [Fact]
    public void ACancelledTaskReturnsToDraft()
    {
        NewTask();
        Ui.Tap("CancelTaskButton");
        // Cancelling asks for a reason, which is stored. A cancelled task can be returned to
        // draft.
        Ui.Answer("Договорённость отменена");
        Assert.Contains("Задание отменено.", Said());
        Assert.Equal(("cancelled", "Договорённость отменена"), (StoredTask.Status, StoredTask.CancelReason));
        Ui.Tap("Вернуть в черновик");
        Said("Да");
        Said();
        Assert.Equal("draft", StoredTask.Status);
        Assert.Contains("StatusLabel: Черновик", Ui.Show());
    }

    [Fact]
    public void DownloadsTheTaskAndUploadsItsSignedCopy()
    {
        NewTask();
        Ui.Tap("Скачать задание");
        // The driver records opened files as "opened file: <path>" lines. The last such line gives
        // the downloaded PDF.
        var opened = Ui.Host.Printed.Last(p => p.StartsWith("opened file: "))["opened file: ".Length..];
        Assert.EndsWith("Задание З-001.pdf", opened);
        // The PDF text is decoded as code page 1251, so the Cyrillic title can be searched in the
        // raw bytes.
        var pdf = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1251)!.GetString(File.ReadAllBytes(opened));
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("(Задание № З-001)", pdf);

        var signed = Path.Combine(DataFolder, "signed.pdf");
        File.WriteAllText(signed, "%PDF-1.4 signed copy");
        Ui.Host.FilesToPick.Enqueue(signed);
        Ui.Tap("UploadTaskButton");
        Assert.Contains("Подписанный документ загружен.", Said());
        Ui.Tap("DownloadSignedTaskButton");
        opened = Ui.Host.Printed.Last(p => p.StartsWith("opened file: "))["opened file: ".Length..];
        // The signed copy is downloaded back byte for byte as it was uploaded.
        Assert.Equal("%PDF-1.4 signed copy", File.ReadAllText(opened));
    }

    [Fact]
    public void FiltersTheTasksByStatusTypeAndSearch()
    {
        NewTask();
        Ui.Back();
        Ui.Tap("StatusButton");
        Ui.Answer("В работе");
        // The new task is a draft, so the "В работе" filter shows none.
        Assert.Contains("CountLabel: 0 заданий", Ui.Show());
        Ui.Tap("StatusButton");
        Ui.Answer("Черновики");
        Ui.Tap("TypeButton");
        Ui.Answer("Услуги");
        Assert.Contains("TypeButton: [Вид: услуги]", Ui.Show());
        Assert.Contains("CountLabel: 1 задание", Ui.Show());
        Ui.Set("SearchEntry", "Соколова");
        // The search by counterparty name leaves the task first in the list. Opening it shows its
        // title.
        Ui.Tap("TasksCollection#0");
        Assert.Contains("HeaderLabel: Фотосъёмка каталога", Ui.Show());
    }

    // ---- document register ----

    void Upload(string edition, string status, string content)
    {
        var file = Path.Combine(DataFolder, $"pvtr-{edition}.txt");
        File.WriteAllText(file, content);
        Ui.Tap("ToggleUploadButton");
        Ui.Set("EditionInput", edition);
        Ui.Pick("StatusPicker", status);
        Ui.Host.FilesToPick.Enqueue(file);
        Ui.Tap("Выбрать файл и загрузить");
        // An approved edition asks for confirmation before it becomes current. Drafts do not.
        if (status == "Утверждённая") Said("Да");
    }

    [Fact]
    public void UploadsEditionsKeepingTheHistoryAndDownloadsThem()
    {
        // Downloads from the register are saved into this folder, so the test can read the saved
        // file.
        Environment.SetEnvironmentVariable("BRIRELOR_SAVE_DIR", Path.Combine(DataFolder, "saved"));
        Open("Реестр документов");
        // The register starts with five documents and no files.
        Assert.Contains("StateLabel: Документов: 5  ·  с файлами: 0  ·  без файлов: 5", Ui.Show());
        Ui.Set("SearchInput", "кадры");
        Ui.Tap("DocumentsList#0/Открыть");
        Assert.Contains("DocumentCodeLabel: Документ · 04.01", Ui.Show());

        Upload("1.0", "Утверждённая", "ред. 1.0");
        Upload("1.1", "Утверждённая", "ред. 1.1");
        Upload("2.0", "Черновик", "ред. 2.0");
        var shown = Ui.Show();
        Assert.Contains("NoticeLabel: Файл загружен. Предыдущая редакция сохранена.", shown);
        var files = Store.For("work")!.RegistryFiles;
        // A draft upload does not replace the current edition, so 1.1, the last approved one,
        // stays current.
        Assert.Equal(["1.1"], files.Where(f => f.IsCurrent).Select(f => f.Edition));
        Assert.Matches("#0\\s+Label: Основной документ · ред. 1.1\\s+Label: pvtr-1.1.txt\\s+Label: Утверждённая · актуальная", shown);

        // Row 2 of the version list is edition 1.0. Saving it writes the file's original content.
        Ui.Tap("VersionsList#2/Скачать");
        Assert.Contains("NoticeLabel: Сохранён: pvtr-1.0.txt", Ui.Show());
        Assert.Equal("ред. 1.0", File.ReadAllText(Path.Combine(DataFolder, "saved", "pvtr-1.0.txt")));

        Ui.Back();
        Assert.Contains("StateLabel: Документов: 5  ·  с файлами: 1  ·  без файлов: 4", Ui.Show());
        // The document now has one file-bearing entry in the register and three stored editions.
        Assert.Contains("Файлов: 3", Ui.Show());
    }
}
