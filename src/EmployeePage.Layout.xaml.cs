/*
 * Builds the employee form entirely in code. Keyed styles and implicit per-control styles go into
 * the page Resources, and small local helpers assemble five cards of labeled inputs. The named
 * controls are stored in fields, and status, switch and button events are wired to handlers.
 * Optional panels start hidden.
 */
using Microsoft.Maui.Controls.Shapes;

namespace BrireLor;

public partial class EmployeePage : ContentPage
{
    /// <summary>
    /// Every control field holds null until InitializeComponent assigns it, so it must run before
    /// any field is read.
    /// </summary>
    private Label HeaderLabel = null!;
    private Label NumberLabel = null!;
    private Label ModeLabel = null!;
    private VerticalStackLayout FormFields = null!;
    private Entry FullNameEntry = null!;
    private Entry PositionEntry = null!;
    private Entry DepartmentEntry = null!;
    private Picker StatusPicker = null!;
    private DatePicker HireDatePicker = null!;
    private VerticalStackLayout DismissalPanel = null!;
    private DatePicker DismissalDatePicker = null!;
    private Switch BirthDateSwitch = null!;
    private Border BirthDatePanel = null!;
    private DatePicker BirthDatePicker = null!;
    private Entry PassportSeriesEntry = null!;
    private Entry PassportNumberEntry = null!;
    private DatePicker PassportIssueDatePicker = null!;
    private Entry PassportDepartmentCodeEntry = null!;
    private Editor PassportIssuedByEditor = null!;
    private Entry BirthPlaceEntry = null!;
    private Editor RegistrationAddressEditor = null!;
    private Entry PhoneEntry = null!;
    private Entry EmailEntry = null!;
    private Entry AddressEntry = null!;
    private Entry InnEntry = null!;
    private Entry SnilsEntry = null!;
    private Picker EmploymentPicker = null!;
    private Entry RateEntry = null!;
    private Picker SalaryTypePicker = null!;
    private Entry SalaryEntry = null!;
    private Editor NotesEditor = null!;
    private Border ApplicationAccessCard = null!;
    private Switch ApplicationAccessSwitch = null!;
    private VerticalStackLayout AccessPanel = null!;
    private Entry LoginEntry = null!;
    private Entry PasswordEntry = null!;
    private Border ModeManagementPanel = null!;
    private Label AccessModeLabel = null!;
    private Button ModeChangeButton = null!;
    private VerticalStackLayout AccessList = null!;
    private Button SaveButton = null!;
    private ActivityIndicator BusyIndicator = null!;

    /// <summary>
    /// Styles added without a key apply to every Entry, Editor, Picker and DatePicker on the page.
    /// The root Grid stacks the image, scroll view and BusyIndicator in one cell, so the indicator
    /// draws on top.
    /// </summary>
    private void InitializeComponent()
    {
        Color dark = Color.FromArgb("#3D302B");
        Color muted = Color.FromArgb("#796E68");
        Color hint = Color.FromArgb("#8B817B");

        BackgroundColor = Color.FromArgb("#F7F3EA");

        Style card = new(typeof(Border));
        card.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FDFBF7") });
        card.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#E7DED1")) });
        card.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        card.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(16) });
        card.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(18) } });
        card.Setters.Add(new Setter
        {
            Property = VisualElement.ShadowProperty,
            Value = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb("#30000000")),
                Offset = new Point(0, 4),
                Radius = 10,
                Opacity = 0.16f,
            },
        });
        Resources.Add("Card", card);

        Style input = new(typeof(Border));
        input.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White });
        input.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#DDD4C8")) });
        input.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        input.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(8, 0) });
        input.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(13) } });
        Resources.Add("Input", input);

        Style fieldLabel = new(typeof(Label));
        fieldLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
        fieldLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = muted });
        fieldLabel.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(2, 4, 2, 0) });
        Resources.Add("FieldLabel", fieldLabel);

        Style entryStyle = new(typeof(Entry));
        entryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = dark });
        entryStyle.Setters.Add(new Setter { Property = Entry.PlaceholderColorProperty, Value = Color.FromArgb("#9A918B") });
        entryStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
        entryStyle.Setters.Add(new Setter { Property = Entry.FontSizeProperty, Value = 15d });
        Resources.Add(entryStyle);

        Style editorStyle = new(typeof(Editor));
        editorStyle.Setters.Add(new Setter { Property = Editor.TextColorProperty, Value = dark });
        editorStyle.Setters.Add(new Setter { Property = Editor.PlaceholderColorProperty, Value = Color.FromArgb("#9A918B") });
        editorStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
        editorStyle.Setters.Add(new Setter { Property = Editor.FontSizeProperty, Value = 15d });
        editorStyle.Setters.Add(new Setter { Property = Editor.AutoSizeProperty, Value = EditorAutoSizeOption.TextChanges });
        Resources.Add(editorStyle);

        Style pickerStyle = new(typeof(Picker));
        pickerStyle.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = dark });
        pickerStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
        pickerStyle.Setters.Add(new Setter { Property = Picker.FontSizeProperty, Value = 15d });
        Resources.Add(pickerStyle);

        Style datePickerStyle = new(typeof(DatePicker));
        datePickerStyle.Setters.Add(new Setter { Property = DatePicker.TextColorProperty, Value = dark });
        datePickerStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
        datePickerStyle.Setters.Add(new Setter { Property = DatePicker.FontSizeProperty, Value = 15d });
        Resources.Add(datePickerStyle);

        ColumnDefinitionCollection TwoColumns() =>
            new(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star));

        ColumnDefinitionCollection StarAuto() =>
            new(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto));

        Label Title(string text) =>
            new() { Text = text, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = dark };

        Label Field(string text) => new() { Text = text, Style = fieldLabel };

        Border Input(View content) => new() { Style = input, Content = content };

        Border MultilineInput(View content) =>
            new() { Style = input, Padding = new Thickness(8, 6), Content = content };

        VerticalStackLayout LabeledInput(string label, View content) =>
            new() { Spacing = 5, Children = { Field(label), Input(content) } };

        Grid Pair(View left, View right)
        {
            Grid.SetColumn(right, 1);
            return new Grid { ColumnDefinitions = TwoColumns(), ColumnSpacing = 10, Children = { left, right } };
        }

        // Шапка
        HeaderLabel = new Label { Text = "Новый сотрудник", FontSize = 25, FontAttributes = FontAttributes.Bold, TextColor = dark };
        NumberLabel = new Label { Text = "Табельный номер появится после сохранения", FontSize = 12, TextColor = muted };
        ModeLabel = new Label { Text = "Редактирование", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = dark };

        Border modeBadge = new()
        {
            BackgroundColor = Color.FromArgb("#E6F3F5"),
            StrokeThickness = 0,
            Padding = new Thickness(10, 6),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            VerticalOptions = LayoutOptions.Start,
            Content = ModeLabel,
        };
        Grid.SetColumn(modeBadge, 1);

        Border headerCard = new()
        {
            Style = card,
            Content = new Grid
            {
                ColumnDefinitions = StarAuto(),
                ColumnSpacing = 12,
                Children =
                {
                    new VerticalStackLayout { Spacing = 2, Children = { HeaderLabel, NumberLabel } },
                    modeBadge,
                },
            },
        };

        // Основные сведения
        FullNameEntry = new Entry { Placeholder = "Фамилия Имя Отчество" };
        PositionEntry = new Entry { Placeholder = "Должность" };
        DepartmentEntry = new Entry { Placeholder = "Необязательно" };
        StatusPicker = new Picker();
        StatusPicker.SelectedIndexChanged += StatusPicker_SelectedIndexChanged;
        HireDatePicker = new DatePicker { Format = "dd.MM.yyyy" };
        DismissalDatePicker = new DatePicker { Format = "dd.MM.yyyy" };
        DismissalPanel = new VerticalStackLayout
        {
            IsVisible = false,
            Spacing = 5,
            Children = { Field("Дата увольнения"), Input(DismissalDatePicker) },
        };

        BirthDateSwitch = new Switch();
        BirthDateSwitch.Toggled += BirthDateSwitch_Toggled;
        Grid.SetColumn(BirthDateSwitch, 1);
        BirthDatePicker = new DatePicker { Format = "dd.MM.yyyy" };
        BirthDatePanel = new Border { IsVisible = false, Style = input, Content = BirthDatePicker };

        Border mainCard = new()
        {
            Style = card,
            Content = new VerticalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    Title("Основные сведения"),
                    Field("ФИО"),
                    Input(FullNameEntry),
                    Pair(LabeledInput("Должность", PositionEntry), LabeledInput("Подразделение", DepartmentEntry)),
                    Pair(LabeledInput("Статус", StatusPicker), LabeledInput("Дата приёма", HireDatePicker)),
                    DismissalPanel,
                    new Grid
                    {
                        ColumnDefinitions = StarAuto(),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 2,
                                VerticalOptions = LayoutOptions.Center,
                                Children =
                                {
                                    new Label { Text = "Указать дату рождения", FontSize = 14, TextColor = dark },
                                    new Label { Text = "Необязательно", FontSize = 11, TextColor = hint },
                                },
                            },
                            BirthDateSwitch,
                        },
                    },
                    BirthDatePanel,
                },
            },
        };

        // Паспортные данные
        PassportSeriesEntry = new Entry { Keyboard = Keyboard.Numeric, MaxLength = 4, Placeholder = "0000" };
        PassportNumberEntry = new Entry { Keyboard = Keyboard.Numeric, MaxLength = 6, Placeholder = "000000" };
        PassportIssueDatePicker = new DatePicker { Format = "dd.MM.yyyy" };
        PassportDepartmentCodeEntry = new Entry { Keyboard = Keyboard.Numeric, MaxLength = 7, Placeholder = "000-000" };
        PassportIssuedByEditor = new Editor { MinimumHeightRequest = 64, Placeholder = "Наименование органа, выдавшего паспорт" };
        BirthPlaceEntry = new Entry { Placeholder = "Как указано в паспорте" };
        RegistrationAddressEditor = new Editor { MinimumHeightRequest = 64, Placeholder = "Адрес регистрации по месту жительства" };

        Border passportCard = new()
        {
            Style = card,
            Content = new VerticalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    Title("Паспортные данные"),
                    new Label { Text = "Заполняются только в карточке сотрудника и не выводятся в общем списке.", FontSize = 11, TextColor = hint },
                    Pair(LabeledInput("Серия", PassportSeriesEntry), LabeledInput("Номер", PassportNumberEntry)),
                    Pair(LabeledInput("Дата выдачи", PassportIssueDatePicker), LabeledInput("Код подразделения", PassportDepartmentCodeEntry)),
                    Field("Кем выдан"),
                    MultilineInput(PassportIssuedByEditor),
                    Field("Место рождения"),
                    Input(BirthPlaceEntry),
                    Field("Адрес регистрации"),
                    MultilineInput(RegistrationAddressEditor),
                },
            },
        };

        // Контакты и документы
        PhoneEntry = new Entry { Keyboard = Keyboard.Telephone, Placeholder = "+7…" };
        EmailEntry = new Entry { Keyboard = Keyboard.Email, Placeholder = "mail@example.ru" };
        AddressEntry = new Entry { Placeholder = "Адрес проживания" };
        InnEntry = new Entry { Keyboard = Keyboard.Numeric, MaxLength = 12 };
        SnilsEntry = new Entry { Keyboard = Keyboard.Numeric, MaxLength = 14 };

        Border contactsCard = new()
        {
            Style = card,
            Content = new VerticalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    Title("Контакты и документы"),
                    Pair(LabeledInput("Телефон", PhoneEntry), LabeledInput("E-mail", EmailEntry)),
                    Field("Адрес проживания"),
                    Input(AddressEntry),
                    Pair(LabeledInput("ИНН", InnEntry), LabeledInput("СНИЛС", SnilsEntry)),
                },
            },
        };

        // Условия работы
        EmploymentPicker = new Picker();
        RateEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "1" };
        SalaryTypePicker = new Picker();
        SalaryEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "0" };
        NotesEditor = new Editor { MinimumHeightRequest = 72, Placeholder = "Необязательно" };

        Border workCard = new()
        {
            Style = card,
            Content = new VerticalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    Title("Условия работы"),
                    Pair(LabeledInput("Занятость", EmploymentPicker), LabeledInput("Ставка", RateEntry)),
                    Pair(LabeledInput("Вид оплаты", SalaryTypePicker), LabeledInput("Ставка / оклад, ₽", SalaryEntry)),
                    Field("Примечание"),
                    MultilineInput(NotesEditor),
                },
            },
        };

        // Доступ к приложению
        ApplicationAccessSwitch = new Switch();
        ApplicationAccessSwitch.Toggled += ApplicationAccessSwitch_Toggled;
        Grid.SetColumn(ApplicationAccessSwitch, 1);
        LoginEntry = new Entry { Placeholder = "Логин" };
        PasswordEntry = new Entry { IsPassword = true, Placeholder = "От 10 символов" };

        AccessModeLabel = new Label { Text = "Тестовая база", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = dark };

        Border workOnlyBadge = new()
        {
            BackgroundColor = Color.FromArgb("#FDFBF7"),
            StrokeThickness = 0,
            Padding = new Thickness(8, 5),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = "Только режим work", FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = muted },
        };
        Grid.SetColumn(workOnlyBadge, 1);

        ModeChangeButton = new Button
        {
            Text = "Допустить к рабочей базе",
            HeightRequest = 46,
            CornerRadius = 13,
            BackgroundColor = Color.FromArgb("#F39A8E"),
            TextColor = dark,
            FontAttributes = FontAttributes.Bold,
        };
        ModeChangeButton.Clicked += ToggleAccess_Clicked;

        ModeManagementPanel = new Border
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#FFF4CC"),
            Stroke = new SolidColorBrush(Color.FromArgb("#E7CE76")),
            StrokeThickness = 1,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = StarAuto(),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 2,
                                Children =
                                {
                                    new Label { Text = "Режим доступа", FontSize = 12, TextColor = muted },
                                    AccessModeLabel,
                                },
                            },
                            workOnlyBadge,
                        },
                    },
                    ModeChangeButton,
                },
            },
        };

        AccessList = new VerticalStackLayout { Spacing = 0 };

        AccessPanel = new VerticalStackLayout
        {
            IsVisible = false,
            Spacing = 9,
            Children =
            {
                Pair(LabeledInput("Логин", LoginEntry), LabeledInput("Новый / временный пароль", PasswordEntry)),
                new Label
                {
                    Text = "Если такой логин уже существует, профиль будет привязан к сотруднику. Оставьте пароль пустым, чтобы не менять его.",
                    FontSize = 11,
                    TextColor = hint,
                },
                ModeManagementPanel,
                AccessList,
            },
        };

        ApplicationAccessCard = new Border
        {
            Style = card,
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = StarAuto(),
                        ColumnSpacing = 10,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 2,
                                Children =
                                {
                                    Title("Доступ к приложению"),
                                    new Label { Text = "Новый профиль сначала получает доступ только к тестовой базе", FontSize = 12, TextColor = muted },
                                },
                            },
                            ApplicationAccessSwitch,
                        },
                    },
                    AccessPanel,
                },
            },
        };

        FormFields = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { mainCard, passportCard, contactsCard, workCard, ApplicationAccessCard },
        };

        SaveButton = new Button
        {
            Text = "Сохранить",
            HeightRequest = 50,
            CornerRadius = 15,
            BackgroundColor = Color.FromArgb("#A7DFBA"),
            TextColor = dark,
            FontAttributes = FontAttributes.Bold,
        };
        SaveButton.Clicked += Save_Clicked;

        BusyIndicator = new ActivityIndicator
        {
            IsVisible = false,
            IsRunning = false,
            Color = Color.FromArgb("#6E3FD8"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        Content = new Grid
        {
            Children =
            {
                new Image { Source = ImageSource.FromFile("fonmain.jpg"), Aspect = Aspect.AspectFill },
                new ScrollView
                {
                    Content = new VerticalStackLayout
                    {
                        Padding = new Thickness(12, 12, 12, 28),
                        Spacing = 12,
                        Children = { headerCard, FormFields, SaveButton },
                    },
                },
                BusyIndicator,
            },
        };
    }
}
