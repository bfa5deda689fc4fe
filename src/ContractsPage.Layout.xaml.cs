/*
 * Builds the contracts page in code: it registers palette colors and styles as page resources,
 * layers a header, a search and filter card and a contract list over a background image, and wires
 * each control's events to this partial class's handlers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrireLor.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class ContractsPage : ContentPage
{
    private Grid PageContainer;
    private ActivityIndicator BusyIndicator;
    private Label ContractsCountLabel;
    private Entry SearchEntry;
    private Border ToggleFiltersButtonBorder;
    private Button ToggleFiltersButton;
    private Label AppliedFiltersLabel;
    private Border ResetFilterButtonBorder;
    private Grid ExpandedFiltersGrid;
    private Picker ContractTypePicker;
    private Picker ContractStatusPicker;
    private CollectionView ContractsCollection;
    private GridItemsLayout ContractsItemsLayout;

    /// <summary>
    /// Every field above stays null until this method runs, because it is the only place shown that
    /// assigns them.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Договоры";
        SizeChanged += ContractsPage_SizeChanged;

        // Palette
        var textPrimary = Color.FromArgb("#202124");
        var textSecondary = Color.FromArgb("#667085");
        var surface = Color.FromArgb("#FFFDFC");
        var surfaceBlue = Color.FromArgb("#E6F6F8");
        var accentYellow = Color.FromArgb("#F6DA72");
        var accentCoral = Color.FromArgb("#F39A8E");
        var accentGreen = Color.FromArgb("#A9DDB7");

        Resources.Add("TextPrimary", textPrimary);
        Resources.Add("TextSecondary", textSecondary);
        Resources.Add("Surface", surface);
        Resources.Add("SurfaceBlue", surfaceBlue);
        Resources.Add("AccentYellow", accentYellow);
        Resources.Add("AccentCoral", accentCoral);
        Resources.Add("AccentGreen", accentGreen);

        // Styles
        var cardStyle = new Style(typeof(Border));
        cardStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White });
        cardStyle.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#55FFFFFF")) });
        cardStyle.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        cardStyle.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(20) } });
        cardStyle.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(14) });
        cardStyle.Setters.Add(new Setter
        {
            Property = VisualElement.ShadowProperty,
            Value = new Shadow { Brush = Brush.Black, Opacity = 0.18f, Offset = new Point(0, 5), Radius = 13f }
        });
        Resources.Add("CardStyle", cardStyle);

        var inputBorderStyle = new Style(typeof(Border));
        inputBorderStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = surface });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#22000000")) });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(14) } });
        inputBorderStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 44d });
        Resources.Add("InputBorderStyle", inputBorderStyle);

        var fieldLabelStyle = new Style(typeof(Label));
        fieldLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = textSecondary });
        fieldLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
        fieldLabelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(3, 0, 3, 4) });
        Resources.Add("FieldLabelStyle", fieldLabelStyle);

        var pickerStyle = new Style(typeof(Picker));
        pickerStyle.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = textPrimary });
        pickerStyle.Setters.Add(new Setter { Property = Picker.TitleColorProperty, Value = textSecondary });
        pickerStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
        pickerStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(7, 0) });
        Resources.Add(pickerStyle);

        var entryStyle = new Style(typeof(Entry));
        entryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = textPrimary });
        entryStyle.Setters.Add(new Setter { Property = Entry.PlaceholderColorProperty, Value = textSecondary });
        entryStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
        entryStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(7, 0) });
        entryStyle.Setters.Add(new Setter { Property = Entry.ClearButtonVisibilityProperty, Value = ClearButtonVisibility.WhileEditing });
        Resources.Add(entryStyle);

        // Root with background image
        var rootGrid = new Grid { BackgroundColor = Colors.Transparent };
        rootGrid.Children.Add(new Image
        {
            Source = ImageSource.FromFile("fonmain.jpg"),
            Aspect = Aspect.AspectFill,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        });

        PageContainer = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 12,
            Margin = new Thickness(10, 14, 10, 22),
            MaximumWidthRequest = 1420,
            HorizontalOptions = LayoutOptions.Center
        };

        // Header
        var headerBorder = new Border
        {
            Padding = new Thickness(16, 12),
            BackgroundColor = Color.FromArgb("#F4F6DA72"),
            Stroke = new SolidColorBrush(Color.FromArgb("#66FFFFFF")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) },
            Shadow = new Shadow { Brush = Brush.Black, Opacity = 0.18f, Offset = new Point(0, 5), Radius = 14f }
        };
        Grid.SetRow(headerBorder, 0);

        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 11
        };

        var iconBorder = new Border
        {
            HeightRequest = 40,
            WidthRequest = 40,
            BackgroundColor = Color.FromArgb("#DFFFFFFF"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = new Label
            {
                Text = "▤",
                FontSize = 20,
                TextColor = textPrimary,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
        headerGrid.Children.Add(iconBorder);

        var titleStack = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(titleStack, 1);
        titleStack.Children.Add(new Label
        {
            Text = "Документы и статусы",
            FontSize = 11,
            TextColor = textSecondary
        });
        titleStack.Children.Add(new Label
        {
            Text = "Договоры",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = textPrimary
        });
        headerGrid.Children.Add(titleStack);

        var statusStack = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(statusStack, 2);

        BusyIndicator = new ActivityIndicator
        {
            Color = textPrimary,
            IsVisible = false,
            IsRunning = false
        };
        statusStack.Children.Add(BusyIndicator);

        ContractsCountLabel = new Label
        {
            Text = "0 договоров",
            FontSize = 12,
            TextColor = textPrimary
        };
        statusStack.Children.Add(new Border
        {
            Padding = new Thickness(10, 6),
            BackgroundColor = Color.FromArgb("#DFFFFFFF"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = ContractsCountLabel
        });
        headerGrid.Children.Add(statusStack);

        headerBorder.Content = headerGrid;
        PageContainer.Children.Add(headerBorder);

        // Body
        var bodyGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 12
        };
        Grid.SetRow(bodyGrid, 1);

        var filtersCard = new Border
        {
            Style = cardStyle,
            Padding = new Thickness(10),
            BackgroundColor = Color.FromArgb("#F5E6F6F8")
        };
        Grid.SetRow(filtersCard, 0);

        var filtersStack = new VerticalStackLayout { Spacing = 8 };

        SearchEntry = new Entry
        {
            Placeholder = "Контрагент, ИНН или № договора",
            ReturnType = ReturnType.Search
        };
        SearchEntry.TextChanged += SearchEntry_TextChanged;
        SearchEntry.Completed += SearchEntry_Completed;
        filtersStack.Children.Add(new Border
        {
            Style = inputBorderStyle,
            Content = SearchEntry
        });

        var filterBarGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 7
        };

        ToggleFiltersButton = new Button
        {
            Text = "Фильтры ▾",
            Padding = new Thickness(12, 0),
            MinimumHeightRequest = 0,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = textPrimary,
            BackgroundColor = Colors.Transparent
        };
        ToggleFiltersButton.Pressed += OnPressed;
        ToggleFiltersButton.Released += OnReleased;
        ToggleFiltersButton.Clicked += ToggleFiltersButton_Clicked;

        ToggleFiltersButtonBorder = new Border
        {
            HeightRequest = 40,
            Padding = new Thickness(0),
            BackgroundColor = Color.FromArgb("#DFFFFFFF"),
            Stroke = new SolidColorBrush(Color.FromArgb("#22000000")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = ToggleFiltersButton
        };
        filterBarGrid.Children.Add(ToggleFiltersButtonBorder);

        AppliedFiltersLabel = new Label
        {
            Text = "Все договоры",
            FontSize = 11,
            TextColor = textSecondary,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalTextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(AppliedFiltersLabel, 1);
        filterBarGrid.Children.Add(AppliedFiltersLabel);

        var resetFiltersButton = new Button
        {
            Text = "Сбросить",
            Padding = new Thickness(10, 0),
            MinimumHeightRequest = 0,
            FontSize = 12,
            TextColor = textPrimary,
            BackgroundColor = Colors.Transparent
        };
        resetFiltersButton.Pressed += OnPressed;
        resetFiltersButton.Released += OnReleased;
        resetFiltersButton.Clicked += ResetFiltersButton_Clicked;

        ResetFilterButtonBorder = new Border
        {
            HeightRequest = 40,
            Padding = new Thickness(0),
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#55F39A8E"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = resetFiltersButton
        };
        Grid.SetColumn(ResetFilterButtonBorder, 2);
        filterBarGrid.Children.Add(ResetFilterButtonBorder);

        filtersStack.Children.Add(filterBarGrid);

        ExpandedFiltersGrid = new Grid
        {
            IsVisible = false,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        var typeStack = new VerticalStackLayout { Spacing = 0 };
        Grid.SetColumn(typeStack, 0);
        typeStack.Children.Add(new Label
        {
            Text = "Вид договора",
            Style = fieldLabelStyle
        });
        ContractTypePicker = new Picker();
        ContractTypePicker.SelectedIndexChanged += FilterPicker_SelectedIndexChanged;
        ContractTypePicker.Items.Add("Все виды");
        ContractTypePicker.Items.Add("Комиссия");
        ContractTypePicker.Items.Add("Поставка");
        ContractTypePicker.Items.Add("Контрактное производство");
        ContractTypePicker.Items.Add("Услуги/подряд");
        typeStack.Children.Add(new Border
        {
            Style = inputBorderStyle,
            Content = ContractTypePicker
        });
        ExpandedFiltersGrid.Children.Add(typeStack);

        var statusFilterStack = new VerticalStackLayout { Spacing = 0 };
        Grid.SetColumn(statusFilterStack, 1);
        statusFilterStack.Children.Add(new Label
        {
            Text = "Статус",
            Style = fieldLabelStyle
        });
        ContractStatusPicker = new Picker();
        ContractStatusPicker.SelectedIndexChanged += FilterPicker_SelectedIndexChanged;
        ContractStatusPicker.Items.Add("Все статусы");
        ContractStatusPicker.Items.Add("На подписании");
        ContractStatusPicker.Items.Add("Действует");
        ContractStatusPicker.Items.Add("Расторгнут");
        statusFilterStack.Children.Add(new Border
        {
            Style = inputBorderStyle,
            Content = ContractStatusPicker
        });
        ExpandedFiltersGrid.Children.Add(statusFilterStack);

        filtersStack.Children.Add(ExpandedFiltersGrid);
        filtersCard.Content = filtersStack;
        bodyGrid.Children.Add(filtersCard);

        // Contracts list
        ContractsItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
        {
            Span = 1,
            HorizontalItemSpacing = 12,
            VerticalItemSpacing = 12
        };

        ContractsCollection = new CollectionView
        {
            BackgroundColor = Colors.Transparent,
            SelectionMode = SelectionMode.None,
            ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepScrollOffset,
            ItemsLayout = ContractsItemsLayout
        };
        Grid.SetRow(ContractsCollection, 1);

        var emptyStack = new VerticalStackLayout
        {
            Padding = new Thickness(10),
            Spacing = 5,
            HorizontalOptions = LayoutOptions.Center
        };
        emptyStack.Children.Add(new Label
        {
            Text = "Договоры не найдены",
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = textPrimary,
            HorizontalTextAlignment = TextAlignment.Center
        });
        emptyStack.Children.Add(new Label
        {
            Text = "Измените фильтры или обновите список.",
            FontSize = 13,
            TextColor = textSecondary,
            HorizontalTextAlignment = TextAlignment.Center
        });
        ContractsCollection.EmptyView = new Border
        {
            Style = cardStyle,
            Margin = new Thickness(0, 8),
            HorizontalOptions = LayoutOptions.Fill,
            Content = emptyStack
        };

        ContractsCollection.ItemTemplate = new DataTemplate(CreateContractCard);

        bodyGrid.Children.Add(ContractsCollection);
        PageContainer.Children.Add(bodyGrid);
        rootGrid.Children.Add(PageContainer);

        Content = rootGrid;
    }
}
