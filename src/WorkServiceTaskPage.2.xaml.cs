using SyleVio.Business.Services;
using BrireLor.Controls;
using BrireLor.Helpers;
using BrireLor.Services;
using ZXing.Net.Maui;

namespace BrireLor;

[QueryProperty(nameof(TaskId), "id")]
public partial class WorkServiceTaskPage : ContentPage
{
    private string? _taskId;
    private IDataverseService? _dataverse;
    private BpmComboSelection _contractSelection = new();
    private BpmComboSelection _taskTypeSelection = new();
    private BpmComboSelection _employeeSelection = new();
    private string? _requestedNextStatus;
    private string _taskStatus = BpmWorkServiceTaskMapper.Draft;
    private string _actStatus = BpmWorkServiceTaskMapper.Draft;
    private bool _actSigned;
    private bool _taskSigned;
    private bool _isAdvertisingTask;
    private bool _isCompleted;

    private Label HeaderLabel = new();
    private Label NumberLabel = new();
    private Label StatusLabel = new();
    private VerticalStackLayout EditableFields = new();
    private Picker ContractPicker = new();
    private Picker TypePicker = new();
    private Picker EmployeePicker = new();
    private Entry TitleEntry = new();
    private Editor SubjectEditor = new();
    private Editor PurposeEditor = new();
    private DatePicker StartDatePicker = new();
    private DatePicker DueDatePicker = new();
    private Entry StartConditionsEntry = new();
    private Border WorkPanel = new();
    private Editor WorkResultsEditor = new();
    private Editor TechnicalEditor = new();
    private Editor SourceFilesEditor = new();
    private Border ServicePanel = new();
    private Editor ServicesEditor = new();
    private Editor ReportingEditor = new();
    private Entry IndicatorsEntry = new();
    private Editor QualityEditor = new();
    private Editor StagesEditor = new();
    private Entry TransferEntry = new();
    private Entry InspectionDaysEntry = new();
    private Entry ConfirmationEntry = new();
    private Entry AcceptanceEntry = new();
    private Entry CorrectionEntry = new();
    private Entry TotalAmountEntry = new();
    private Picker PaymentTypePicker = new();
    private Grid MixedAmountsPanel = new();
    private Entry WorkAmountEntry = new();
    private Entry ServiceAmountEntry = new();
    private Editor PaymentTermsEditor = new();
    private Switch PaymentDueSwitch = new();
    private Border PaymentDuePanel = new();
    private DatePicker PaymentDuePicker = new();
    private Entry TaxEntry = new();
    private Entry ExpensesEntry = new();
    private Button AdditionalToggleButton = new();
    private VerticalStackLayout AdditionalPanel = new();
    private Editor IntellectualPropertyEditor = new();
    private Entry FormatsEntry = new();
    private Entry PreexistingEntry = new();
    private Entry ThirdPartyEntry = new();
    private Entry PortfolioEntry = new();
    private Entry CustomerMaterialsEntry = new();
    private Entry DigitalAccessEntry = new();
    private Entry ReturnEntry = new();
    private Entry SecurityEntry = new();
    private Entry SubcontractorsEntry = new();
    private Editor AdvertisingEditor = new();
    private Entry AdvertisingRewardEntry = new();
    private Entry AdvertisingBudgetEntry = new();
    private Editor AdvertisingBudgetControlEditor = new();
    private Entry PersonalDataEntry = new();
    private Entry LicensesEntry = new();
    private Editor SpecialConditionsEditor = new();
    private Button SaveButton = new();
    private Border DocumentsCard = new();
    private Label PaymentStateLabel = new();
    private Button UploadTaskButton = new();
    private Button DownloadSignedTaskButton = new();
    private VerticalStackLayout ActPanel = new();
    private Button UploadActButton = new();
    private Button DownloadSignedActButton = new();
    private Button NextStatusButton = new();
    private Button CancelTaskButton = new();
    private ActivityIndicator BusyIndicator = new();

    public string? TaskId
    {
        get => _taskId;
        set
        {
            _taskId = value;
            // Query property assignment starts loading without awaiting; load errors are reported
            // by LoadTaskAsync's own catch, and a second navigation can start another load that
            // overlaps the first.
            _ = LoadTaskAsync(value);
        }
    }

    public WorkServiceTaskPage()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        var textColor = Color.FromArgb("#3D302B");
        var hintColor = Color.FromArgb("#796E68");
        var placeholderColor = Color.FromArgb("#9A918B");
        var lineColor = Color.FromArgb("#E7DED1");

        BackgroundColor = Color.FromArgb("#F7F3EA");

        var cardStyle = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FDFBF7") },
                new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(lineColor) },
                new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
                new Setter { Property = Border.PaddingProperty, Value = new Thickness(16) },
                new Setter
                {
                    Property = Border.StrokeShapeProperty,
                    Value = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(18) },
                },
                new Setter
                {
                    Property = VisualElement.ShadowProperty,
                    Value = new Shadow
                    {
                        Brush = new SolidColorBrush(Color.FromArgb("#30000000")),
                        Offset = new Point(0, 4),
                        Radius = 10,
                        Opacity = 0.16f,
                    },
                },
            },
        };
        Resources.Add("Card", cardStyle);

        var inputStyle = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White },
                new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#DDD4C8")) },
                new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
                new Setter { Property = Border.PaddingProperty, Value = new Thickness(8, 0) },
                new Setter
                {
                    Property = Border.StrokeShapeProperty,
                    Value = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(13) },
                },
            },
        };
        Resources.Add("Input", inputStyle);

        var fieldLabelStyle = new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.FontSizeProperty, Value = 12d },
                new Setter { Property = Label.TextColorProperty, Value = hintColor },
                new Setter { Property = View.MarginProperty, Value = new Thickness(2, 4, 2, 0) },
            },
        };
        Resources.Add("FieldLabel", fieldLabelStyle);

        Resources.Add(new Style(typeof(Entry))
        {
            Setters =
            {
                new Setter { Property = Entry.TextColorProperty, Value = textColor },
                new Setter { Property = Entry.PlaceholderColorProperty, Value = placeholderColor },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                new Setter { Property = Entry.FontSizeProperty, Value = 15d },
            },
        });

        Resources.Add(new Style(typeof(Editor))
        {
            Setters =
            {
                new Setter { Property = Editor.TextColorProperty, Value = textColor },
                new Setter { Property = Editor.PlaceholderColorProperty, Value = placeholderColor },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                new Setter { Property = Editor.FontSizeProperty, Value = 15d },
                new Setter { Property = Editor.AutoSizeProperty, Value = EditorAutoSizeOption.TextChanges },
            },
        });

        Resources.Add(new Style(typeof(Picker))
        {
            Setters =
            {
                new Setter { Property = Picker.TextColorProperty, Value = textColor },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                new Setter { Property = Picker.FontSizeProperty, Value = 15d },
            },
        });

        Resources.Add(new Style(typeof(DatePicker))
        {
            Setters =
            {
                new Setter { Property = DatePicker.TextColorProperty, Value = textColor },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                new Setter { Property = DatePicker.FontSizeProperty, Value = 15d },
            },
        });

        Style ButtonStyle(string background, Color foreground) => new(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb(background) },
                new Setter { Property = Button.TextColorProperty, Value = foreground },
                new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                new Setter { Property = Button.CornerRadiusProperty, Value = 13 },
                new Setter { Property = VisualElement.HeightRequestProperty, Value = 46d },
            },
        };

        var primaryStyle = ButtonStyle("#A7DFBA", textColor);
        var secondaryStyle = ButtonStyle("#E6F3F5", textColor);
        var dangerStyle = ButtonStyle("#F8D8D3", Color.FromArgb("#74443E"));
        Resources.Add("PrimaryButton", primaryStyle);
        Resources.Add("SecondaryButton", secondaryStyle);
        Resources.Add("DangerButton", dangerStyle);

        Label SectionTitle(string text) => new()
        {
            Text = text,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = textColor,
        };

        Label FieldLabel(string text) => new() { Text = text, Style = fieldLabelStyle };

        Border Input(View content) => new() { Style = inputStyle, Content = content };

        Border EntryInput(Entry entry, string? placeholder, bool numeric = false)
        {
            entry.Placeholder = placeholder;
            if (numeric)
                entry.Keyboard = Keyboard.Numeric;
            return Input(entry);
        }

        Border EditorInput(Editor editor, string placeholder, double minimumHeight)
        {
            editor.Placeholder = placeholder;
            editor.MinimumHeightRequest = minimumHeight;
            return new Border { Style = inputStyle, Padding = new Thickness(8, 6), Content = editor };
        }

        Border DateInput(DatePicker picker)
        {
            picker.Format = "dd.MM.yyyy";
            return Input(picker);
        }

        VerticalStackLayout Stack(VerticalStackLayout stack, double spacing, params IView[] children)
        {
            stack.Spacing = spacing;
            foreach (var child in children)
                stack.Children.Add(child);
            return stack;
        }

        Grid Columns(Grid grid, GridLength first, GridLength second, double spacing, View left, View right)
        {
            grid.ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(first), new ColumnDefinition(second));
            grid.ColumnSpacing = spacing;
            grid.Add(left, 0);
            grid.Add(right, 1);
            return grid;
        }

        Border Card(Border card, View content)
        {
            card.Style = cardStyle;
            card.Content = content;
            return card;
        }

        Button ActionButton(Button button, string? text, Style style, EventHandler clicked)
        {
            button.Text = text;
            button.Style = style;
            button.Clicked += clicked;
            return button;
        }

        HeaderLabel.Text = "Новое задание";
        HeaderLabel.FontSize = 25;
        HeaderLabel.FontAttributes = FontAttributes.Bold;
        HeaderLabel.TextColor = textColor;
        HeaderLabel.LineBreakMode = LineBreakMode.WordWrap;

        NumberLabel.Text = "Номер сформируется автоматически";
        NumberLabel.FontSize = 12;
        NumberLabel.TextColor = hintColor;

        StatusLabel.Text = "Черновик";
        StatusLabel.FontSize = 12;
        StatusLabel.FontAttributes = FontAttributes.Bold;
        StatusLabel.TextColor = textColor;

        var statusBadge = new Border
        {
            BackgroundColor = Color.FromArgb("#E6F3F5"),
            StrokeThickness = 0,
            Padding = new Thickness(10, 6),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) },
            VerticalOptions = LayoutOptions.Start,
            Content = StatusLabel,
        };

        var headerCard = Card(new Border(), Columns(new Grid(), GridLength.Star, GridLength.Auto, 12,
            Stack(new VerticalStackLayout(), 2, HeaderLabel, NumberLabel),
            statusBadge));

        ContractPicker.ItemDisplayBinding = new Binding("Display");
        EmployeePicker.ItemDisplayBinding = new Binding("Display");
        TypePicker.SelectedIndexChanged += TypePicker_SelectedIndexChanged;

        var mainCard = Card(new Border(), Stack(new VerticalStackLayout(), 7,
            SectionTitle("Основное"),
            FieldLabel("Договор"),
            Input(ContractPicker),
            Columns(new Grid(), GridLength.Star, GridLength.Star, 10,
                Stack(new VerticalStackLayout(), 5, FieldLabel("Вид задания"), Input(TypePicker)),
                Stack(new VerticalStackLayout(), 5, FieldLabel("Ответственный"), Input(EmployeePicker))),
            FieldLabel("Наименование"),
            EntryInput(TitleEntry, "Краткое название задания"),
            FieldLabel("Предмет задания"),
            EditorInput(SubjectEditor, "Что именно должен выполнить исполнитель", 84),
            FieldLabel("Цель и использование результата"),
            EditorInput(PurposeEditor, "Необязательно", 64),
            Columns(new Grid(), GridLength.Star, GridLength.Star, 10,
                Stack(new VerticalStackLayout(), 5, FieldLabel("Начало"), DateInput(StartDatePicker)),
                Stack(new VerticalStackLayout(), 5, FieldLabel("Завершение"), DateInput(DueDatePicker))),
            FieldLabel("Условия начала"),
            EntryInput(StartConditionsEntry, "Необязательно")));

        Card(WorkPanel, Stack(new VerticalStackLayout(), 7,
            SectionTitle("Работы и результат"),
            FieldLabel("Передаваемый результат"),
            EditorInput(WorkResultsEditor, "Результат, количество и формат", 70),
            FieldLabel("Технические требования"),
            EditorInput(TechnicalEditor, "Необязательно", 70),
            FieldLabel("Исходники, файлы и документация"),
            EditorInput(SourceFilesEditor, "Необязательно", 64)));

        Card(ServicePanel, Stack(new VerticalStackLayout(), 7,
            SectionTitle("Услуги и отчётность"),
            FieldLabel("Состав действий"),
            EditorInput(ServicesEditor, "Какие услуги и в каком объёме оказываются", 70),
            FieldLabel("Отчётность"),
            EditorInput(ReportingEditor, "Состав и периодичность отчётности", 64),
            FieldLabel("Показатели исполнения"),
            EntryInput(IndicatorsEntry, "Необязательно")));

        InspectionDaysEntry.Keyboard = Keyboard.Numeric;
        InspectionDaysEntry.Text = "5";

        var qualityCard = Card(new Border(), Stack(new VerticalStackLayout(), 7,
            SectionTitle("Качество и приёмка"),
            FieldLabel("Критерии качества"),
            EditorInput(QualityEditor, "Как проверяется качество", 64),
            FieldLabel("Этапы"),
            EditorInput(StagesEditor, "Необязательно", 64),
            FieldLabel("Способ передачи результата / отчёта"),
            EntryInput(TransferEntry, "Например: электронно и по акту"),
            Columns(new Grid(), new GridLength(120), GridLength.Star, 10,
                Stack(new VerticalStackLayout(), 5, FieldLabel("Срок проверки, дней"), Input(InspectionDaysEntry)),
                Stack(new VerticalStackLayout(), 5, FieldLabel("Подтверждающие документы"), EntryInput(ConfirmationEntry, "Акт, отчёт, файлы…"))),
            FieldLabel("Особые критерии приёмки"),
            EntryInput(AcceptanceEntry, "Необязательно"),
            FieldLabel("Устранение замечаний"),
            EntryInput(CorrectionEntry, "Необязательно")));

        TotalAmountEntry.TextChanged += TotalAmountEntry_TextChanged;
        PaymentDueSwitch.Toggled += PaymentDueSwitch_Toggled;

        MixedAmountsPanel.IsVisible = false;
        Columns(MixedAmountsPanel, GridLength.Star, GridLength.Star, 10,
            Stack(new VerticalStackLayout(), 5, FieldLabel("Работы, ₽"), EntryInput(WorkAmountEntry, "0", numeric: true)),
            Stack(new VerticalStackLayout(), 5, FieldLabel("Услуги, ₽"), EntryInput(ServiceAmountEntry, "0", numeric: true)));

        PaymentDuePanel.IsVisible = false;
        PaymentDuePanel.Style = inputStyle;
        PaymentDuePicker.Format = "dd.MM.yyyy";
        PaymentDuePanel.Content = PaymentDuePicker;

        var paymentDueLabel = new Label
        {
            Text = "Указать крайний срок оплаты",
            FontSize = 14,
            TextColor = textColor,
            VerticalOptions = LayoutOptions.Center,
        };

        var paymentCard = Card(new Border(), Stack(new VerticalStackLayout(), 7,
            SectionTitle("Стоимость и оплата"),
            Columns(new Grid(), GridLength.Star, GridLength.Star, 10,
                Stack(new VerticalStackLayout(), 5, FieldLabel("Общая стоимость, ₽"), EntryInput(TotalAmountEntry, "0", numeric: true)),
                Stack(new VerticalStackLayout(), 5, FieldLabel("Порядок оплаты"), Input(PaymentTypePicker))),
            MixedAmountsPanel,
            FieldLabel("Суммы и сроки платежей"),
            EditorInput(PaymentTermsEditor, "Например: 100% в течение 5 рабочих дней после акта", 64),
            Columns(new Grid(), GridLength.Star, GridLength.Auto, 10, paymentDueLabel, PaymentDueSwitch),
            PaymentDuePanel,
            FieldLabel("Налоговые условия и НДС"),
            EntryInput(TaxEntry, "Например: без НДС"),
            FieldLabel("Возмещаемые расходы"),
            EntryInput(ExpensesEntry, "Не применяется, если расходов нет")));

        ActionButton(AdditionalToggleButton, "Дополнительные условия  ▾", secondaryStyle, AdditionalToggleButton_Clicked);

        var rightsCard = Card(new Border(), Stack(new VerticalStackLayout(), 7,
            SectionTitle("Права и исходные материалы"),
            FieldLabel("Интеллектуальная собственность"),
            EditorInput(IntellectualPropertyEditor, "Если не применяется — так и укажите", 70),
            FieldLabel("Передаваемые форматы"),
            EntryInput(FormatsEntry, "Необязательно"),
            FieldLabel("Ранее созданные компоненты исполнителя"),
            EntryInput(PreexistingEntry, "Не применяется"),
            FieldLabel("Сторонние материалы и лицензии"),
            EntryInput(ThirdPartyEntry, "Не применяется"),
            FieldLabel("Использование результата в портфолио"),
            EntryInput(PortfolioEntry, "Не предоставляется")));

        var conditionsCard = Card(new Border(), Stack(new VerticalStackLayout(), 7,
            SectionTitle("Материалы, доступы и специальные условия"),
            FieldLabel("Материалы и имущество заказчика"),
            EntryInput(CustomerMaterialsEntry, "Не применяется"),
            FieldLabel("Цифровые доступы"),
            EntryInput(DigitalAccessEntry, "Не применяется"),
            FieldLabel("Возврат имущества и прекращение доступов"),
            EntryInput(ReturnEntry, "Не применяется"),
            FieldLabel("Информационная безопасность"),
            EntryInput(SecurityEntry, "Не применяется"),
            FieldLabel("Субподрядчики"),
            EntryInput(SubcontractorsEntry, "Не применяются"),
            FieldLabel("Реклама, публикации, ОРД и ЕРИР"),
            EditorInput(AdvertisingEditor, "Не применяется", 64),
            Columns(new Grid(), GridLength.Star, GridLength.Star, 10,
                Stack(new VerticalStackLayout(), 5, FieldLabel("Вознаграждение исполнителя, ₽"), EntryInput(AdvertisingRewardEntry, "Не применяется", numeric: true)),
                Stack(new VerticalStackLayout(), 5, FieldLabel("Рекламный бюджет, ₽"), EntryInput(AdvertisingBudgetEntry, "Не применяется", numeric: true))),
            FieldLabel("Контроль и изменение рекламного бюджета"),
            EditorInput(AdvertisingBudgetControlEditor, "Не применяется", 58),
            FieldLabel("Персональные данные"),
            EntryInput(PersonalDataEntry, "Не применяется"),
            FieldLabel("Лицензии, допуски и разрешения"),
            EntryInput(LicensesEntry, "Не применяются"),
            FieldLabel("Иные условия"),
            EditorInput(SpecialConditionsEditor, "Необязательно", 64)));

        AdditionalPanel.IsVisible = false;
        Stack(AdditionalPanel, 12, rightsCard, conditionsCard);

        Stack(EditableFields, 12,
            mainCard,
            WorkPanel,
            ServicePanel,
            qualityCard,
            paymentCard,
            AdditionalToggleButton,
            AdditionalPanel);

        ActionButton(SaveButton, "Сохранить черновик", primaryStyle, SaveButton_Clicked);

        PaymentStateLabel.IsVisible = false;
        PaymentStateLabel.FontSize = 12;
        PaymentStateLabel.FontAttributes = FontAttributes.Bold;
        PaymentStateLabel.TextColor = Color.FromArgb("#476F5B");
        PaymentStateLabel.LineBreakMode = LineBreakMode.WordWrap;

        var taskButtons = Columns(new Grid(), GridLength.Star, GridLength.Star, 8,
            ActionButton(new Button(), "Скачать задание", secondaryStyle, DownloadTaskButton_Clicked),
            ActionButton(UploadTaskButton, "Загрузить подписанное", secondaryStyle, UploadTaskButton_Clicked));

        ActionButton(DownloadSignedTaskButton, "Скачать подписанное задание", secondaryStyle, DownloadSignedTaskButton_Clicked);
        DownloadSignedTaskButton.IsVisible = false;

        var actButtons = Columns(new Grid(), GridLength.Star, GridLength.Star, 8,
            ActionButton(new Button(), "Скачать акт", secondaryStyle, DownloadActButton_Clicked),
            ActionButton(UploadActButton, "Загрузить подписанный акт", secondaryStyle, UploadActButton_Clicked));

        ActionButton(DownloadSignedActButton, "Скачать подписанный акт", secondaryStyle, DownloadSignedActButton_Clicked);
        DownloadSignedActButton.IsVisible = false;

        ActPanel.IsVisible = false;
        Stack(ActPanel, 8,
            new BoxView { HeightRequest = 1, Color = lineColor },
            actButtons,
            DownloadSignedActButton);

        ActionButton(NextStatusButton, null, primaryStyle, NextStatusButton_Clicked);
        NextStatusButton.IsVisible = false;

        ActionButton(CancelTaskButton, "Отменить задание", dangerStyle, CancelTaskButton_Clicked);
        CancelTaskButton.IsVisible = false;

        DocumentsCard.IsVisible = false;
        Card(DocumentsCard, Stack(new VerticalStackLayout(), 10,
            SectionTitle("Документы и этап"),
            new Label
            {
                Text = "Сначала скачайте заполненный документ, подпишите его и загрузите PDF.",
                FontSize = 12,
                TextColor = hintColor,
            },
            PaymentStateLabel,
            taskButtons,
            DownloadSignedTaskButton,
            ActPanel,
            NextStatusButton,
            CancelTaskButton));

        var pageStack = Stack(new VerticalStackLayout(), 12, headerCard, EditableFields, SaveButton, DocumentsCard);
        pageStack.Padding = new Thickness(12, 12, 12, 28);

        BusyIndicator.IsVisible = false;
        BusyIndicator.IsRunning = false;
        BusyIndicator.Color = Color.FromArgb("#6E3FD8");
        BusyIndicator.HorizontalOptions = LayoutOptions.Center;
        BusyIndicator.VerticalOptions = LayoutOptions.Center;

        var root = new Grid();
        root.Add(new Image { Source = ImageSource.FromFile("fonmain.jpg"), Aspect = Aspect.AspectFill });
        root.Add(new ScrollView { Content = pageStack });
        root.Add(BusyIndicator);
        Content = root;
    }

    /// <summary>
    /// Loads references first, then either an empty draft, when there is no id or the task is
    /// missing, or the stored task. Any failure falls back to an empty draft with default header
    /// texts.
    /// </summary>
    private async Task LoadTaskAsync(string? taskId)
    {
        try
        {
            SetBusy(true);
            // The admin-role service is created on every load, replacing any earlier instance.
            _dataverse = await RoleDataverseServiceFactory.CreateAdminAsync();
            await BindReferencesFromDataverseAsync();
            SetConfigurationHint(_dataverse);

            if (string.IsNullOrWhiteSpace(taskId))
            {
                ConfigurePreviewMode();
                BindDraft(BpmWorkServiceTaskMapper.EmptyDraft());
                return;
            }

            // The id is trimmed because it comes from the navigation query string.
            var task = await _dataverse.GetWorkServiceTaskAsync(taskId.Trim());
            if (task is null)
            {
                ConfigurePreviewMode();
                BindDraft(BpmWorkServiceTaskMapper.EmptyDraft());
                // References are checked again after binding, so the pickers can hold the values
                // the task or draft points to.
                await EnsureReferencesLoadedAsync(_dataverse);
                await DisplayAlertAsync("Задание", "Задание не найдено.", "ОК");
                return;
            }

            BindTask(task);

            await EnsureReferencesLoadedAsync(_dataverse);
        }
        catch (Exception ex)
        {
            // The header texts are reset explicitly because a partly bound task may have changed
            // them before the exception.
            ConfigurePreviewMode();
            BindDraft(BpmWorkServiceTaskMapper.EmptyDraft());
            HeaderLabel.Text = "Новое задание";
            NumberLabel.Text = "Номер сформируется автоматически";
            StatusLabel.Text = BpmWorkServiceTaskMapper.Draft;
            await DisplayAlertAsync("Задания", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        // Validation runs before the busy state is set, so a rejected form shows no spinner.
        if (!BuildRequestedDraft(out var draft))
            return;

        try
        {
            SetBusy(true);
            _dataverse ??= await RoleDataverseServiceFactory.CreateAdminAsync();

            // Preview mode binds the draft locally as a Draft task and never writes to Dataverse.
            if (IsPreviewMode())
            {
                draft.Status = BpmWorkServiceTaskMapper.Draft;
                draft.UploadedDocumentMethod = BpmWorkServiceTaskMapper.Draft;
                BindTask(BpmWorkServiceTaskMapper.Apply(BpmWorkServiceTaskMapper.EmptyDraft(), draft));
                await DisplayAlertAsync("Режим участника", "Задание подготовлено для просмотра. Список Dataverse для участника недоступен, поэтому запись не отправлялась.", "ОК");
                return;
            }

            // Saving from this button keeps any status other than Draft; a blank status becomes
            // Draft.
            if (string.IsNullOrWhiteSpace(draft.Status) || draft.Status == BpmWorkServiceTaskMapper.Draft)
                draft.Status = BpmWorkServiceTaskMapper.Draft;

            draft.UploadedDocumentMethod = BpmWorkServiceTaskMapper.Draft;
            BpmWorkServiceTask task;
            if (string.IsNullOrWhiteSpace(_taskId))
            {
                task = await _dataverse.CreateWorkServiceTaskAsync(draft);
                // The new id is kept so later saves update this record instead of creating
                // another.
                _taskId = task.Id;
            }
            else
            {
                // The stored record is read first so fields not on this form survive the update;
                // if it is gone, the draft is applied to a new empty task.
                var existing = await _dataverse.GetWorkServiceTaskAsync(_taskId);
                task = await _dataverse.UpdateWorkServiceTaskAsync(BpmWorkServiceTaskMapper.Apply(existing ?? new BpmWorkServiceTask(), draft));
            }

            BindTask(task);
            RememberManagedTask(task);
            await DisplayAlertAsync("Задание", $"Черновик сохранён: {task.TaskNumber}", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Сохранение", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void UploadTaskButton_Clicked(object? sender, EventArgs e)
    {
        if (IsPreviewMode())
        {
            await DisplayAlertAsync("Документы", "Загрузка недоступна без контактной записи Dataverse. Скачайте задание, подпишите его и загрузите PDF через контактную запись.", "ОК");
            return;
        }

        var file = await PickWorkPdfAsync();
        if (file is null)
            return;

        await UploadDocumentAsync(BpmDocumentKind.Task, file);
    }

    private async void DownloadTaskButton_Clicked(object? sender, EventArgs e)
    {
        await OpenUploadedFileAsync(BpmDocumentKind.Task, signed: false);
    }

    private async void DownloadSignedTaskButton_Clicked(object? sender, EventArgs e)
    {
        await OpenUploadedFileAsync(BpmDocumentKind.Task, signed: true);
    }

    private async void UploadActButton_Clicked(object? sender, EventArgs e)
    {
        if (IsPreviewMode())
        {
            await DisplayAlertAsync("Документы", "Загрузка недоступна без контактной записи Dataverse. Скачайте акт, подпишите его и загрузите PDF через контактную запись.", "ОК");
            return;
        }

        var file = await PickWorkPdfAsync();
        if (file is null)
            return;

        await UploadDocumentAsync(BpmDocumentKind.Act, file);
    }

    private async void DownloadActButton_Clicked(object? sender, EventArgs e)
    {
        await OpenUploadedFileAsync(BpmDocumentKind.Act, signed: false);
    }

    private async void DownloadSignedActButton_Clicked(object? sender, EventArgs e)
    {
        await OpenUploadedFileAsync(BpmDocumentKind.Act, signed: true);
    }

    private async void NextStatusButton_Clicked(object? sender, EventArgs e)
    {
        if (IsPreviewMode())
        {
            await DisplayAlertAsync("Режим участника", "Перевод статуса недоступен без записи Dataverse.", "ОК");
            return;
        }

        if (string.IsNullOrWhiteSpace(_taskId))
        {
            await DisplayAlertAsync("Задание", "Сначала сохраните задание в Dataverse.", "ОК");
            return;
        }

        var effortShares = ReadAdvertisingEffortShares();

        // With no explicit choice, Signed moves to InProgress and InProgress moves to Completed;
        // in any other status the request stays null and is checked as an empty string.
        if (_taskStatus == BpmWorkServiceTaskMapper.Signed && _requestedNextStatus is null)
        {
            _requestedNextStatus = BpmWorkServiceTaskMapper.InProgress;
        }
        else if (_taskStatus == BpmWorkServiceTaskMapper.InProgress && _requestedNextStatus is null)
        {
            _requestedNextStatus = BpmWorkServiceTaskMapper.Completed;
        }

        var optionsFile = AcceptanceEntry.Text?.Trim();
        // The policy decides whether the transition is allowed, using the act signature,
        // advertising flag, acceptance text and effort shares; on refusal its message is shown and
        // nothing is sent.
        if (!BpmWorkServiceTaskPolicy.CanTransition(_taskStatus, _requestedNextStatus ?? string.Empty,
                _actSigned, _isAdvertisingTask, optionsFile, effortShares.CustomerShare, effortShares.ContractorShare, out var message))
        {
            await DisplayAlertAsync("Статус", message, "ОК");
            return;
        }

        try
        {
            SetBusy(true);
            _dataverse ??= await RoleDataverseServiceFactory.CreateAdminAsync();
            // The null-forgiving operator relies on CanTransition having refused an empty target
            // status above.
            await _dataverse.SetWorkServiceTaskStatusAsync(_taskId, _requestedNextStatus!);
            var refreshed = await _dataverse.GetWorkServiceTaskAsync(_taskId);
            if (refreshed is not null)
                BindTask(refreshed);
            // The request is cleared only after a successful change; after a failure it is kept,
            // so the next tap retries the same target.
            _requestedNextStatus = null;
            await DisplayAlertAsync("Статус", "Статус обновлён.", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Статус", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void CancelTaskButton_Clicked(object? sender, EventArgs e)
    {
        if (IsPreviewMode())
        {
            await DisplayAlertAsync("Режим участника", "Отмена недоступна без записи Dataverse.", "ОК");
            return;
        }

        if (string.IsNullOrWhiteSpace(_taskId))
        {
            await DisplayAlertAsync("Задание", "Сначала сохраните задание в Dataverse.", "ОК");
            return;
        }

        // Cancellation is checked against the current status alone; act, advertising and share
        // inputs do not take part.
        if (!BpmWorkServiceTaskPolicy.CanTransition(_taskStatus, BpmWorkServiceTaskMapper.Canceled, false, false, null, null, null, out var message))
        {
            await DisplayAlertAsync("Отмена", message, "ОК");
            return;
        }

        var reason = await DisplayPromptAsync(
            "Отменить задание",
            "Вы уверены, что хотите отменить задание? Действие необратимо. Укажите причину отмены.",
            accept: "Отменить",
            cancel: "Назад",
            placeholder: "Почему задание отменяется",
            initialValue: "Отменено из контактной записи участника");
        // An empty or whitespace reason, or closing the prompt, aborts cancellation before
        // anything is sent.
        if (string.IsNullOrWhiteSpace(reason))
            return;

        try
        {
            SetBusy(true);
            _dataverse ??= await RoleDataverseServiceFactory.CreateAdminAsync();
            await _dataverse.SetWorkServiceTaskStatusAsync(_taskId, BpmWorkServiceTaskMapper.Canceled);
            var refreshed = await _dataverse.GetWorkServiceTaskAsync(_taskId);
            if (refreshed is not null)
                BindTask(refreshed);

            // If the record cannot be read back, a stub with only the id is used so it can still
            // be remembered and notified about.
            var task = refreshed ?? new BpmWorkServiceTask { Id = _taskId };
            RememberManagedTask(task);

            // The draft is rebuilt from the stored task and forced to Canceled so the notification
            // shows the new status even if the refresh was stale.
            var updatedDraft = BpmWorkServiceTaskMapper.Apply(task, BpmWorkServiceTaskMapper.ToDraft(task));
            updatedDraft.Status = BpmWorkServiceTaskMapper.Canceled;
            var notification = BpmTaskNotificationFactory.BuildCanceledByContractorNotification(updatedDraft, reason);
            // No notification is sent when the factory finds no recipients.
            if (notification.Targets.Count > 0)
                await _dataverse.SendBpmNotificationAsync(notification);

            await DisplayAlertAsync("Отмена", $"Задание отменено: {task.TaskNumber}. Причина передана на доску администратора.", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Отмена", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task UploadDocumentAsync(string kind, FileResult file)
    {
        // The whole selected file is buffered in memory so the same bytes can be passed to the
        // signer and, if signing replaces them, rewound and uploaded from the same stream.
        try
        {
            SetBusy(true);
            _dataverse ??= await RoleDataverseServiceFactory.CreateAdminAsync();
            await using var source = await file.OpenReadAsync();
            await using var stream = new MemoryStream();
            await source.CopyToAsync(stream);
            // Rewind after copying; otherwise the signer or the upload would read from the end and
            // see an empty stream.
            stream.Position = 0;
            byte[]? signaturePreview = null;

            // Only advertising tasks are signed inside the app; other task files are uploaded as
            // picked, with signaturePreview left null.
            if (kind == BpmDocumentKind.Task && _isAdvertisingTask)
            {
                if (!CanSignAdvertisingTask(out var blockedMessage))
                {
                    await DisplayAlertAsync("Подписание", blockedMessage ?? "Сейчас подписание недоступно.", "ОК");
                    return;
                }

                var signingContractorName = ReadEmployeeText();
                // A placeholder dash from the picker text counts as no name, so the signer name
                // falls back to the contractor profile.
                if (string.IsNullOrWhiteSpace(signingContractorName) || signingContractorName == "—")
                    signingContractorName = _currentAuthContractor?.FIO;

                var (signed, signature) = await DocumentSigner.SignPdfAsync(
                    this,
                    stream,
                    "Подпись задания",
                    signingContractorName,
                    ReadContractText(),
                    ReadTaskDescriptionText(),
                    ReadReportingText());

                // A null result or signature means the user cancelled or signing failed; nothing
                // is uploaded and the signer's own message is shown.
                if (signed is null || signature is null)
                {
                    await DisplayAlertAsync("Подписание", DocumentSigner.LastCancelMessage, "ОК");
                    return;
                }

                // Truncate before writing the signed copy so no trailing bytes of the longer
                // unsigned file remain after the signed content.
                stream.SetLength(0);
                stream.Position = 0;
                await signed.CopyToAsync(stream);
                // Rewind again so UploadBpmDocumentAsync reads the signed bytes from the start.
                stream.Position = 0;
                signaturePreview = signature;
            }
            else if (kind == BpmDocumentKind.Act && _isAdvertisingTask && CanApproveAdvertisingReport(out _))
            {
                var (signed, signature) = await DocumentSigner.SignPdfAsync(
                    this,
                    stream,
                    "Подписание акта",
                    ReadCustomerText(),
                    ReadContractText(),
                    tryCollectSignature: false);

                if (signed is null || signature is null)
                {
                    await DisplayAlertAsync("Подписание", DocumentSigner.LastCancelMessage, "ОК");
                    return;
                }

                stream.SetLength(0);
                stream.Position = 0;
                await signed.CopyToAsync(stream);
                stream.Position = 0;
                signaturePreview = signature;
            }

            var upload = await _dataverse.UploadBpmDocumentAsync(new BpmDocumentUpload
            {
                TaskId = _taskId,
                ContractId = _contractSelection.Value?.Id,
                ContractDisplay = ReadContractText(),
                TaskDisplay = ReadTaskDescriptionText(),
                ContractorDisplay = ReadEmployeeText(),
                AuthorId = CurrentUserService.NormalizeGuid(_currentAuthUserId) ?? AuthenticationService.AdminUserId.ToString("D"),
                AuthorName = _currentAuthProfile?.FullName ?? _currentAuthUser?.FullName ?? "Администратор",
                Kind = kind,
                FileName = file.FileName ?? $"{kind}.pdf",
                ContentType = file.ContentType ?? "application/pdf",
                Content = stream,
                TaskStatus = _taskStatus,
                ActStatus = _actStatus,
                CustomerFullName = ReadCustomerText(),
                SignatureImage = signaturePreview,
            });

            // Local status and signature flags are taken from the upload result rather than
            // computed here, so the next transition check matches what was stored.
            _taskStatus = upload.NextTaskStatus;
            _actStatus = upload.NextActStatus;
            _actSigned = upload.ActSigned;
            _taskSigned = upload.TaskSigned;
            // A first upload can create the record, so the id is taken from the result to make
            // later calls target it.
            _taskId = upload.Task.Id;
            BindTask(upload.Task);
            RememberManagedTask(upload.Task);

            PdfPreviewPage? preview = null;
            // The admin notification is sent only when the upload reports the signed task as
            // ready; the funding step runs only if the act is already signed as well.
            if (upload.TaskReadyForAdmin && upload.SignedTask is not null)
            {
                var admins = await _dataverse.GetUserProfilesAsync(AuthenticationService.AdminUserId);
                var notification = BpmTaskNotificationFactory.BuildTaskSignedNotification(
                    upload.Task,
                    upload.SignedTask,
                    _currentAuthContractor?.FIO,
                    admins);
                var sendResult = await _dataverse.SendBpmNotificationAsync(notification);
                await DisplayAlertAsync("Рассылка", sendResult.ToDisplayText(), "ОК");

                if (_actSigned)
                    await EnableContractFundingAfterAdvertisingActAsync(upload.Task);
            }

            if (upload.SignedAct is not null)
            {
                // The recipient wording depends on whether the advertising effort is split between
                // both parties.
                var message = BpmAdvertisingPolicy.UsesBothEffortParts(upload.Task.AdvertisingEffortShare)
                    ? BpmNotificationMessages.ActReadyForPerformer(upload.Task, upload.SignedAct)
                    : BpmNotificationMessages.ActReadyForContractor(upload.Task, upload.SignedAct);
                await _dataverse.SendBpmNotificationAsync(new BpmNotification
                {
                    Subject = message.Subject,
                    Body = message.Body,
                    Targets = new[]
                    {
                        BpmNotificationTarget.Contractor(upload.SignedAct.ContractorId, BpmNotificationTarget.ScopeTask)
                    },
                });
            }

            // A preview opens after any in-app signature, a signed task handed to the admin, or a
            // signed act.
            var shouldPreview = signaturePreview is not null ||
                                (upload.TaskReadyForAdmin && upload.SignedTask is not null) ||
                                upload.SignedAct is not null;
            if (shouldPreview)
            {
                // With no signed act an empty act object is passed, so the preview still receives
                // a task document and signature.
                var act = upload.SignedAct ?? new BpmWorkServiceAct();
                var previewDocument = upload.SignedTask?.Document ?? act.Document;
                preview = new PdfPreviewPage(
                    act.Document,
                    upload.Task.TaskNumber,
                    act.AcceptanceDate?.ToString("dd.MM.yyyy"),
                    act,
                    approvalPending: false,
                    customerName: upload.Task.CustomerName,
                    approverName: _currentAuthContractor?.FIO ?? upload.Task.ContractorName,
                    taskDocument: previewDocument,
                    taskSignature: signaturePreview ?? upload.SignedTask?.Signature ?? upload.Task.CustomerSignature,
                    taskCustomerName: upload.Task.CustomerName,
                    taskContractorName: upload.Task.ContractorName);
            }

            if (preview is not null)
                await Navigation.PushAsync(preview);
            // References are reloaded after upload because the upload can change related records
            // shown in the pickers.
            await BindReferencesFromDataverseAsync();
            await DisplayAlertAsync("Документ", "Файл загружен в Dataverse.", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Документ", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task OpenUploadedFileAsync(string kind, bool signed)
    {
        if (IsPreviewMode())
        {
            await DisplayAlertAsync("Документы", "Скачивание из Dataverse недоступно без контактной записи.", "ОК");
            return;
        }

        if (string.IsNullOrWhiteSpace(_taskId))
        {
            await DisplayAlertAsync("Документы", "Сначала сохраните задание в Dataverse.", "ОК");
            return;
        }

        try
        {
            SetBusy(true);
            _dataverse ??= await RoleDataverseServiceFactory.CreateAdminAsync();
            var result = signed
                ? await _dataverse.DownloadSignedBpmDocumentAsync(kind, _taskId)
                : await _dataverse.DownloadUnsignedBpmDocumentAsync(kind, _taskId);
            if (result is null)
            {
                await DisplayAlertAsync("Документы", "Файл не найден.", "ОК");
                return;
            }

            await using var sourceStream = result.Content;
            // Only the file name part is kept, so a server-side path cannot place the file outside
            // the Documents folder; an empty name becomes document.pdf.
            var fileName = string.IsNullOrWhiteSpace(result.FileName) ? "document.pdf" : Path.GetFileName(result.FileName);
            // A name without an extension gets .pdf so the launcher can choose a PDF viewer.
            if (!Path.HasExtension(fileName))
                fileName += ".pdf";

            var directory = Path.Combine(FileSystem.AppDataDirectory, "Documents");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, fileName);
            // File.Create overwrites an earlier download with the same name; the block closes the
            // file before it is opened.
            await using (var output = File.Create(path))
            {
                await sourceStream.CopyToAsync(output);
            }

            // The file is opened from app storage and its path is shown afterwards.
            await Launcher.Default.OpenAsync(new OpenFileRequest("Документ", new ReadOnlyFile(path)));
            await DisplayAlertAsync("Документы", $"Файл сохранён: {path}", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Документы", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }
}
