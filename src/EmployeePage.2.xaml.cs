using BrireLor.ViewModels;
using NorlaRelModels;
using NorlaRelQueries;
using Microsoft.Maui.Controls.Shapes;

namespace BrireLor;

[QueryProperty(nameof(EmployeeId), "id")]
public partial class EmployeePage : ContentPage
{
    /// <summary>
    /// The service is injected through the constructor and handles both loading and saving.
    /// </summary>
    private readonly IEmployeeService _service;

    private int _employeeId;
    private bool _isNew;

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
    /// Shell sets this from the "id" query parameter. A value of 0 marks a new record.
    /// </summary>
    public int EmployeeId
    {
        get => _employeeId;
        set
        {
            // The mode is applied before the load starts, so the mode badge and access panel are
            // correct while the data arrives.
            _employeeId = value;
            _isNew = value == 0;
            ApplyMode();
            // The load runs without being awaited. The page controls the busy state itself while
            // it waits.
            _ = LoadAsync();
        }
    }

    public EmployeePage(IEmployeeService service)
    {
        _service = service;
        InitializeComponent();
    }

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
        ModeChangeButton.Clicked += ModeChangeButton_Clicked;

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
        SaveButton.Clicked += SaveButton_Clicked;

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

    private async Task LoadAsync()
    {
        BusyIndicator.IsVisible = true;
        BusyIndicator.IsRunning = true;
        SaveButton.IsEnabled = false;

        // The service is called even when the id is 0 for a new record. If it returns null, the
        // header shows "not found" and saving is blocked.
        EmployeeEditView? view = await _service.GetAsync(_employeeId);

        BusyIndicator.IsVisible = false;
        BusyIndicator.IsRunning = false;
        SaveButton.IsEnabled = true;

        if (view == null)
        {
            HeaderLabel.Text = "Сотрудник не найден";
            SaveButton.IsEnabled = false;
            return;
        }

        FullNameEntry.Text = view.FullName;
        PositionEntry.Text = view.Position;
        DepartmentEntry.Text = view.Department;
        // Picker index 1 means Fired and every other index means Active. SaveButton_Clicked reads
        // the index with the same mapping.
        StatusPicker.SelectedIndex = view.Status == EmployeeStatus.Fired ? 1 : 0;
        HireDatePicker.Date = view.HireDate;

        // Дата увольнения видна только если сотрудник уволен
        bool fired = view.Status == EmployeeStatus.Fired;
        DismissalPanel.IsVisible = fired;
        // A date is always shown here, even with no dismissal. It is only saved when the status is
        // Fired.
        DismissalDatePicker.Date = view.DismissalDate ?? DateTime.Today;

        BirthDateSwitch.IsToggled = view.BirthDate != null;
        BirthDatePanel.IsVisible = view.BirthDate != null;
        // The fallback date only gives the picker a starting value. Nothing is saved unless the
        // switch is on.
        BirthDatePicker.Date = view.BirthDate ?? new DateTime(1990, 1, 1);

        PassportSeriesEntry.Text = view.PassportSeries;
        PassportNumberEntry.Text = view.PassportNumber;
        PassportIssueDatePicker.Date = view.PassportIssueDate ?? DateTime.Today;
        PassportDepartmentCodeEntry.Text = view.PassportDepartmentCode;
        PassportIssuedByEditor.Text = view.PassportIssuedBy;
        BirthPlaceEntry.Text = view.BirthPlace;
        RegistrationAddressEditor.Text = view.RegistrationAddress;

        PhoneEntry.Text = view.Phone;
        EmailEntry.Text = view.Email;
        AddressEntry.Text = view.Address;

        InnEntry.Text = view.Inn;
        SnilsEntry.Text = view.Snils;

        EmploymentPicker.SelectedIndex = view.EmploymentType == EmploymentType.PartTime ? 1 : 0;
        // A rate of zero or below is shown as "1". Saving parses the text and also falls back to 1
        // when it is unparsable or not positive.
        RateEntry.Text = view.EmploymentRate <= 0 ? "1" : view.EmploymentRate.ToString();
        SalaryTypePicker.SelectedIndex = view.SalaryType == SalaryType.COAT ? 1 : 0;
        // A zero salary leaves the field empty so the "0" placeholder shows. Saving turns empty or
        // unparsable text back into 0.
        SalaryEntry.Text = view.Salary > 0 ? view.Salary.ToString("0.##") : string.Empty;
        NotesEditor.Text = view.Notes;

        // The personal number only appears for an existing record. A new record keeps the text
        // saying the number comes after saving.
        if (_isNew)
            HeaderLabel.Text = "Новый сотрудник";
        else if (view.PersonalNumber != 0)
            NumberLabel.Text = "Табельный № " + view.PersonalNumber;
        else
            NumberLabel.Text = "Табельный номер не назначен";
    }

    private void BirthDateSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        BirthDatePanel.IsVisible = e.Value;
    }

    private void ApplyMode()
    {
        // The setter can call this before the controls exist. Without this guard it would
        // dereference null.
        if (ModeLabel == null || ModeChangeButton == null || AccessList == null)
            return;

        AppSession.AppMode mode = SessionContext.Session.AccessMode;
        ModeLabel.Text = mode == AppSession.AppMode.work ? "Рабочая база" : "Тестовая база";
        AccessModeLabel.Text = ModeLabel.Text;
        // The list is cleared first because this method runs again after a mode switch. Otherwise
        // the notices would pile up.
        AccessList.Children.Clear();
        // This is called in both modes, so the orange outline always follows the mode switch.
        MarkupRestrictedGroups(FormFields);

        if (mode == AppSession.AppMode.work)
        {
            ModeChangeButton.IsVisible = false;
            ApplicationAccessCard.IsVisible = AuthContext.Context.IsMasterUser;
            AccessPanel.IsVisible = AuthContext.Context.IsMasterUser;
            AccessList.Children.Add(new Label
            {
                Text = "Режим рабочей базы ограничен правами доступа",
                TextColor = Color.FromArgb("#796E68"),
                FontSize = 13,
            });
        }
        else
        {
            ModeChangeButton.IsVisible = true;
            ModeChangeButton.BackgroundColor = Color.FromArgb("#F3996E");
            ModeChangeButton.TextColor = Color.FromArgb("#3D302B");
            ModeChangeButton.BorderColor = Colors.Transparent;
            // The button is visible in test mode but can only be pressed when MainPage allows
            // production mode.
            ModeChangeButton.IsEnabled = MainPage.CanUseProductionMode;
            FormFields.IsEnabled = true;
            ApplicationAccessCard.IsVisible = AuthContext.Context.IsMasterUser;
            // In test mode the access fields open only for a new employee, and only for a master
            // user who has turned the switch on.
            AccessPanel.IsVisible = _isNew && AuthContext.Context.IsMasterUser && ApplicationAccessSwitch.IsToggled;
            AccessList.Children.Add(new Label
            {
                Text = "Тестовая база. Рабочие данные отображаются без права записи.",
                TextColor = Color.FromArgb("#4B78A8"),
                BackgroundColor = Color.FromArgb("#E7F1FF"),
                FontSize = 13,
                Padding = new Thickness(10, 8),
            });
        }
    }

    /// <summary>
    /// This recurses through nested layouts and outlines only the visible Border elements. It does
    /// not look inside a border's content, so nested inputs keep their styled stroke.
    /// </summary>
    private static void MarkupRestrictedGroups(Layout layout)
    {
        foreach (IView view in layout.Children)
        {
            if (view is Border border)
            {
                if (border.IsVisible)
                {
                    border.Stroke = new SolidColorBrush(Color.FromArgb("#D97842"));
                    border.StrokeThickness = 2;
                }
            }
            else if (view is Layout child)
                MarkupRestrictedGroups(child);
        }
    }

    private void ApplicationAccessSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        AccessPanel.IsVisible = e.Value;
    }

    private async void ModeChangeButton_Clicked(object? sender, EventArgs e)
    {
        // A click does nothing unless the global session mode is still test. A repeated switch is
        // therefore ignored.
        if (AppSession.Mode != AppSession.AppMode.test)
            return;

        if (await DisplayAlert("Рабочая база", "Переключить режим?", "Переключить", "Отмена"))
        {
            // The shared session is changed, not page state. ApplyMode then redraws the labels and
            // panels for work mode.
            SessionContext.Session.AccessMode = AppSession.AppMode.work;
            ApplyMode();
        }
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        // The full name is the only field required before saving. A name made only of spaces is
        // rejected as well.
        if (string.IsNullOrWhiteSpace(FullNameEntry.Text))
        {
            await DisplayAlert("Проверка", "Введите ФИО сотрудника", "ОК");
            return;
        }

        // All text is trimmed, and null becomes an empty string, so the service never receives
        // null text.
        EmployeeEditView view = new()
        {
            Id = _employeeId,
            FullName = FullNameEntry.Text?.Trim() ?? string.Empty,
            Position = PositionEntry.Text?.Trim() ?? string.Empty,
            Department = DepartmentEntry.Text?.Trim() ?? string.Empty,
            Status = StatusPicker.SelectedIndex == 1 ? EmployeeStatus.Fired : EmployeeStatus.Active,
            HireDate = HireDatePicker.Date,
            DismissalDate = StatusPicker.SelectedIndex == 1 ? DismissalDatePicker.Date : null,
            BirthDate = BirthDateSwitch.IsToggled ? BirthDatePicker.Date : null,
            PassportSeries = PassportSeriesEntry.Text?.Trim() ?? string.Empty,
            PassportNumber = PassportNumberEntry.Text?.Trim() ?? string.Empty,
            PassportIssueDate = PassportSeriesEntry.Text?.Trim().Length > 0 || PassportNumberEntry.Text?.Trim().Length > 0 || PassportDepartmentCodeEntry.Text?.Trim().Length > 0 || PassportIssuedByEditor.Text?.Trim().Length > 0 ? PassportIssueDatePicker.Date : null,
            PassportDepartmentCode = PassportDepartmentCodeEntry.Text?.Trim() ?? string.Empty,
            PassportIssuedBy = PassportIssuedByEditor.Text?.Trim() ?? string.Empty,
            BirthPlace = BirthPlaceEntry.Text?.Trim() ?? string.Empty,
            RegistrationAddress = RegistrationAddressEditor.Text?.Trim() ?? string.Empty,
            Phone = PhoneEntry.Text?.Trim() ?? string.Empty,
            Email = EmailEntry.Text?.Trim() ?? string.Empty,
            Address = AddressEntry.Text?.Trim() ?? string.Empty,
            Inn = InnEntry.Text?.Trim() ?? string.Empty,
            Snils = SnilsEntry.Text?.Trim() ?? string.Empty,
            EmploymentType = EmploymentPicker.SelectedIndex == 1 ? EmploymentType.PartTime : EmploymentType.FullTime,
            EmploymentRate = decimal.TryParse(RateEntry.Text, out decimal rate) && rate > 0 ? rate : 1,
            SalaryType = SalaryTypePicker.SelectedIndex == 1 ? SalaryType.COAT : SalaryType.Salary,
            Salary = decimal.TryParse(SalaryEntry.Text, out decimal salary) ? salary : 0m,
            Notes = NotesEditor.Text?.Trim() ?? string.Empty,
            CreateApplicationAccess = ApplicationAccessCard.IsVisible && ApplicationAccessSwitch.IsToggled,
            ApplicationLogin = LoginEntry.Text?.Trim() ?? string.Empty,
            ApplicationPassword = PasswordEntry.Text?.Trim() ?? string.Empty,
        };

        BusyIndicator.IsVisible = true;
        BusyIndicator.IsRunning = true;
        // The button stays disabled during the await so a second click cannot send a duplicate
        // save.
        SaveButton.IsEnabled = false;

        bool ok = await _service.SaveAsync(view);

        BusyIndicator.IsVisible = false;
        BusyIndicator.IsRunning = false;
        SaveButton.IsEnabled = true;

        if (!ok)
        {
            await DisplayAlert("Ошибка", "Не удалось сохранить сотрудника", "ОК");
            return;
        }

        // The page leaves only after a successful save. On failure the form keeps what was
        // entered.
        await Shell.Current.GoToAsync("..");
    }

    /// <summary>
    /// This matches the Fired mapping at index 1 used by LoadAsync and SaveButton_Clicked.
    /// </summary>
    private void StatusPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Поле даты увольнения видно только для уволенного статуса
        DismissalPanel.IsVisible = StatusPicker.SelectedIndex == 1;
    }
}
