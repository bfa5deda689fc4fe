/*
 * Builds the task page entirely in code. The "id" query value is routed into TaskId.
 * InitializeComponent registers shared styles as page resources, then uses local helpers to wrap
 * the field controls in styled borders, grids and stacks. The resulting cards go into one
 * scrolling column laid over a background image. Many panels and buttons start hidden, and the
 * event handlers for the pickers, the amount entry, the due-date switch and the buttons are
 * attached during the build.
 */
using BrireLor.Services;
using ZXing.Net.Maui;

namespace BrireLor;

[QueryProperty(nameof(TaskId), "id")]
public partial class WorkServiceTaskPage : ContentPage
{
    private Label HeaderLabel = new();
    private Label NumberLabel = new();
    private Label StatusLabel = new();
    /// <summary>
    /// Holds all editable cards, the additional-conditions toggle and its panel, apart from
    /// SaveButton and DocumentsCard.
    /// </summary>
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
    /// <summary>
    /// Passed straight into Card, which styles and fills this instance rather than a new Border, so
    /// the field stays the displayed card.
    /// </summary>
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
    /// <summary>
    /// Starts at "5" with a numeric keyboard; it is wrapped by Input, not EntryInput, so it gets no
    /// placeholder.
    /// </summary>
    private Entry InspectionDaysEntry = new();
    private Entry ConfirmationEntry = new();
    private Entry AcceptanceEntry = new();
    private Entry CorrectionEntry = new();
    private Entry TotalAmountEntry = new();
    private Picker PaymentTypePicker = new();
    /// <summary>
    /// Starts hidden and holds the separate work and service amount entries.
    /// </summary>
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
    /// <summary>
    /// Starts hidden and contains the rights card and the conditions card.
    /// </summary>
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
    /// <summary>
    /// Starts hidden, along with the act panel, the signed-download buttons, the next-status button
    /// and the cancel button inside it.
    /// </summary>
    private Border DocumentsCard = new();
    private Label PaymentStateLabel = new();
    private Button UploadTaskButton = new();
    private Button DownloadSignedTaskButton = new();
    private VerticalStackLayout ActPanel = new();
    private Button UploadActButton = new();
    private Button DownloadSignedActButton = new();
    private Button NextStatusButton = new();
    private Button CancelTaskButton = new();
    /// <summary>
    /// Added last to the root grid so it is drawn above the scroll view.
    /// </summary>
    private ActivityIndicator BusyIndicator = new();

    public WorkServiceTaskPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The Stack, Columns, Card and ActionButton helpers mutate and return the instance passed in.
    /// This is how field-held containers end up in the tree.
    /// </summary>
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
}
