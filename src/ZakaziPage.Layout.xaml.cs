/*
 * Builds the orders page in code: it registers card, input and button styles as resources, then
 * stacks a search card, a hidden filter card and a pull-to-refresh order list with an empty-state
 * card over a background image, topped by a hidden busy card.
 */
using BrireLor.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Linq;

namespace BrireLor;

public partial class ZakaziPage : ContentPage
{
    // Named controls, assigned in InitializeComponent.
    private Entry SearchEntry, AmountFromEntry, AmountToEntry;
    private Border SearchBorder, AmountFromBorder, AmountToBorder, FiltersCard, BusyCard;
    private Button SearchButton, FiltersButton, ResetFiltersButton, ApplyFiltersButton;
    private Grid SearchGrid, FilterPickerGrid, FilterDetailsGrid, AmountFilterGrid, PageLayout;
    private Picker OrderTypeFilterPicker, SourceFilterPicker, StatusFilterPicker, PaymentFilterPicker, WarehouseFilterPicker;
    private Switch DateFromSwitch, DateToSwitch;
    /// <summary>
    /// Each picker stays enabled only while its paired switch is on, through a binding set in
    /// DateFilter.
    /// </summary>
    private DatePicker DateFromPicker, DateToPicker;
    private CollectionView OrdersCollection;
    private RefreshView OrdersRefreshView;

    /// <summary>
    /// Fills every field above, which stay null until this runs.
    /// </summary>
    private void InitializeComponent()
    {
        var textColor = Color.FromArgb("#3D302B");
        var mutedTextColor = Color.FromArgb("#796E68");
        var placeholderColor = Color.FromArgb("#948781");
        var accentColor = Color.FromArgb("#F39A8E");
        var lightButtonColor = Color.FromArgb("#E6F6F8");

        Title = "Заказы";
        BackgroundColor = Color.FromArgb("#F7F3EA");

        ColumnDefinitionCollection Columns(params GridLength[] widths) =>
            new ColumnDefinitionCollection(widths.Select(width => new ColumnDefinition(width)).ToArray());

        // Page resources
        var cardStyle = new Style(typeof(Border));
        cardStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFFCF7") });
        cardStyle.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#E8DFD2")) });
        cardStyle.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        cardStyle.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(18) });
        cardStyle.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(22) } });
        cardStyle.Setters.Add(new Setter
        {
            Property = VisualElement.ShadowProperty,
            Value = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb("#35000000")),
                Offset = new Point(0, 5),
                Radius = 12f,
                Opacity = 0.18f
            }
        });
        Resources.Add("CardStyle", cardStyle);

        var inputBorderStyle = new Style(typeof(Border));
        inputBorderStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#DED6CA")) });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(4, 0) });
        inputBorderStyle.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(13) } });
        Resources.Add("InputBorderStyle", inputBorderStyle);

        var primaryButtonStyle = new Style(typeof(Button));
        primaryButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = accentColor });
        primaryButtonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = textColor });
        primaryButtonStyle.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
        primaryButtonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 14 });
        primaryButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 48d });
        primaryButtonStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(18, 0) });
        Resources.Add("PrimaryButtonStyle", primaryButtonStyle);

        var secondaryButtonStyle = new Style(typeof(Button));
        secondaryButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#F6DA72") });
        secondaryButtonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = textColor });
        secondaryButtonStyle.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
        secondaryButtonStyle.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 14 });
        secondaryButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 46d });
        secondaryButtonStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(16, 0) });
        Resources.Add("SecondaryButtonStyle", secondaryButtonStyle);

        var chipLabelStyle = new Style(typeof(Label));
        chipLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = textColor });
        chipLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
        chipLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        chipLabelStyle.Setters.Add(new Setter { Property = Label.PaddingProperty, Value = new Thickness(10, 5) });
        Resources.Add("ChipLabelStyle", chipLabelStyle);

        var entryStyle = new Style(typeof(Entry));
        entryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = textColor });
        entryStyle.Setters.Add(new Setter { Property = Entry.PlaceholderColorProperty, Value = placeholderColor });
        Resources.Add(entryStyle);

        var pickerStyle = new Style(typeof(Picker));
        pickerStyle.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = textColor });
        pickerStyle.Setters.Add(new Setter { Property = Picker.TitleColorProperty, Value = placeholderColor });
        Resources.Add(pickerStyle);

        var datePickerStyle = new Style(typeof(DatePicker));
        datePickerStyle.Setters.Add(new Setter { Property = DatePicker.TextColorProperty, Value = textColor });
        Resources.Add(datePickerStyle);

        // Named controls
        SearchEntry = new Entry
        {
            Placeholder = "Номер, клиент, телефон…",
            ReturnType = ReturnType.Search,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
            BackgroundColor = Colors.Transparent,
            TextColor = textColor
        };
        SearchEntry.Completed += SearchEntry_Completed;

        SearchBorder = new Border { Style = inputBorderStyle, Content = SearchEntry };

        SearchButton = new Button { Text = "Найти", Style = secondaryButtonStyle };
        Grid.SetColumn(SearchButton, 1);
        SearchButton.Clicked += SearchButton_Clicked;

        FiltersButton = new Button { Text = "Фильтры", Style = secondaryButtonStyle, BackgroundColor = lightButtonColor };
        Grid.SetColumn(FiltersButton, 2);
        FiltersButton.Clicked += FiltersButton_Clicked;

        SearchGrid = new Grid
        {
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto, GridLength.Auto),
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        SearchGrid.Children.Add(SearchBorder);
        SearchGrid.Children.Add(SearchButton);
        SearchGrid.Children.Add(FiltersButton);

        var searchCard = new Border { Style = cardStyle, Padding = new Thickness(12), Content = SearchGrid };

        View FilterField(string caption, View input, int column)
        {
            var field = new VerticalStackLayout { Spacing = 4 };
            field.Children.Add(new Label { Text = caption, FontSize = 12, TextColor = mutedTextColor });
            field.Children.Add(new Border { Style = inputBorderStyle, Content = input });
            Grid.SetColumn(field, column);
            return field;
        }

        View DateFilter(Switch toggle, DatePicker picker, string caption, int column)
        {
            toggle.VerticalOptions = LayoutOptions.Center;
            picker.Format = "dd.MM.yyyy";
            picker.SetBinding(VisualElement.IsEnabledProperty, new Binding(nameof(Switch.IsToggled), source: toggle));

            var dateGrid = new Grid
            {
                ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star),
                ColumnSpacing = 7
            };
            dateGrid.Children.Add(toggle);
            dateGrid.Children.Add(FilterField(caption, picker, 1));
            Grid.SetColumn(dateGrid, column);
            return dateGrid;
        }

        OrderTypeFilterPicker = new Picker();
        SourceFilterPicker = new Picker();
        StatusFilterPicker = new Picker();
        PaymentFilterPicker = new Picker();

        FilterPickerGrid = new Grid
        {
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Star, GridLength.Star, GridLength.Star),
            ColumnSpacing = 10
        };
        FilterPickerGrid.Children.Add(FilterField("Тип заказа", OrderTypeFilterPicker, 0));
        FilterPickerGrid.Children.Add(FilterField("Источник", SourceFilterPicker, 1));
        FilterPickerGrid.Children.Add(FilterField("Статус", StatusFilterPicker, 2));
        FilterPickerGrid.Children.Add(FilterField("Оплата", PaymentFilterPicker, 3));

        WarehouseFilterPicker = new Picker();
        DateFromSwitch = new Switch();
        DateFromPicker = new DatePicker();
        DateToSwitch = new Switch();
        DateToPicker = new DatePicker();

        FilterDetailsGrid = new Grid
        {
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Star, GridLength.Star),
            ColumnSpacing = 10
        };
        FilterDetailsGrid.Children.Add(FilterField("Склад", WarehouseFilterPicker, 0));
        FilterDetailsGrid.Children.Add(DateFilter(DateFromSwitch, DateFromPicker, "Дата от", 1));
        FilterDetailsGrid.Children.Add(DateFilter(DateToSwitch, DateToPicker, "Дата до", 2));

        AmountFromEntry = new Entry { Placeholder = "Сумма от", Keyboard = Keyboard.Numeric, BackgroundColor = Colors.Transparent };
        AmountFromBorder = new Border { Style = inputBorderStyle, Content = AmountFromEntry };

        AmountToEntry = new Entry { Placeholder = "Сумма до", Keyboard = Keyboard.Numeric, BackgroundColor = Colors.Transparent };
        AmountToBorder = new Border { Style = inputBorderStyle, Content = AmountToEntry };
        Grid.SetColumn(AmountToBorder, 1);

        ResetFiltersButton = new Button { Text = "Сбросить", Style = secondaryButtonStyle, BackgroundColor = lightButtonColor };
        Grid.SetColumn(ResetFiltersButton, 2);
        ResetFiltersButton.Clicked += ResetFiltersButton_Clicked;

        ApplyFiltersButton = new Button { Text = "Применить", Style = primaryButtonStyle };
        Grid.SetColumn(ApplyFiltersButton, 3);
        ApplyFiltersButton.Clicked += ApplyFiltersButton_Clicked;

        AmountFilterGrid = new Grid
        {
            ColumnDefinitions = Columns(GridLength.Star, GridLength.Star, GridLength.Auto, GridLength.Auto),
            ColumnSpacing = 10,
            RowSpacing = 8
        };
        AmountFilterGrid.Children.Add(AmountFromBorder);
        AmountFilterGrid.Children.Add(AmountToBorder);
        AmountFilterGrid.Children.Add(ResetFiltersButton);
        AmountFilterGrid.Children.Add(ApplyFiltersButton);

        var filtersLayout = new VerticalStackLayout { Spacing = 12 };
        filtersLayout.Children.Add(FilterPickerGrid);
        filtersLayout.Children.Add(FilterDetailsGrid);
        filtersLayout.Children.Add(AmountFilterGrid);

        FiltersCard = new Border { Style = cardStyle, IsVisible = false, Content = filtersLayout };

        var headerLayout = new VerticalStackLayout { Spacing = 10 };
        Grid.SetRow(headerLayout, 0);
        headerLayout.Children.Add(searchCard);
        headerLayout.Children.Add(FiltersCard);

        // Orders list
        var emptyLayout = new VerticalStackLayout { Spacing = 8 };
        emptyLayout.Children.Add(new Label
        {
            Text = "Заказы не найдены",
            FontSize = 21,
            FontAttributes = FontAttributes.Bold,
            TextColor = textColor,
            HorizontalTextAlignment = TextAlignment.Center
        });
        emptyLayout.Children.Add(new Label
        {
            Text = "Измените фильтры или создайте новый заказ.",
            TextColor = mutedTextColor,
            HorizontalTextAlignment = TextAlignment.Center
        });

        var emptyCard = new Border
        {
            Style = cardStyle,
            Margin = new Thickness(0, 8),
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 520,
            Content = emptyLayout
        };

        var orderItemTemplate = new OrderCardTemplate { root = this };

        OrdersCollection = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            EmptyView = emptyCard,
            ItemTemplate = new DataTemplate(orderItemTemplate.LoadDataTemplate)
        };

        OrdersRefreshView = new RefreshView { RefreshColor = accentColor, Content = OrdersCollection };
        Grid.SetRow(OrdersRefreshView, 1);
        OrdersRefreshView.Refreshing += OrdersRefreshView_Refreshing;

        PageLayout = new Grid
        {
            Padding = new Thickness(18, 16, 18, 18),
            RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)),
            RowSpacing = 12
        };
        PageLayout.Children.Add(headerLayout);
        PageLayout.Children.Add(OrdersRefreshView);

        // Busy indicator
        var busyLayout = new HorizontalStackLayout { Spacing = 10 };
        busyLayout.Children.Add(new ActivityIndicator { IsRunning = true, Color = accentColor });
        busyLayout.Children.Add(new Label
        {
            Text = "Загрузка…",
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = textColor
        });

        BusyCard = new Border
        {
            IsVisible = false,
            BackgroundColor = Colors.White,
            Stroke = new SolidColorBrush(Color.FromArgb("#E8DFD2")),
            Padding = new Thickness(16, 10),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 22, 0, 0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) },
            Content = busyLayout
        };

        var rootLayout = new Grid();
        rootLayout.Children.Add(new Image
        {
            Source = ImageSource.FromFile("fonmain.jpg"),
            Aspect = Aspect.AspectFill,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        });
        rootLayout.Children.Add(PageLayout);
        rootLayout.Children.Add(BusyCard);

        Content = rootLayout;
    }
}
