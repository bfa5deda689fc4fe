/*
 * Builds the entire reconciliation page in code: it registers shared styles and converters in the
 * page resources, then assembles a header card with the contract picker and hidden period tiles, a
 * hidden totals card, an item list and a hidden footer of action and document buttons. It wires
 * click, selection and resize events to the page's handler methods. The fields keep references to
 * the controls that the rest of the class shows, hides or fills.
 */
using BrireLor.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class CommissionReconciliationPage : ContentPage
{
    private VerticalStackLayout PageContainer = null!;
    private Label PageTitleLabel = null!;
    private Label StateLabel = null!;
    private Border StatusBadge = null!;
    private Label StatusLabel = null!;
    private Picker ContractPicker = null!;
    private Label ContractHintLabel = null!;
    private Grid PeriodGrid = null!;
    private Label PeriodLabel = null!;
    private Label ReconciliationDateLabel = null!;
    private Label PaymentDueLabel = null!;
    private Border SummaryCard = null!;
    private Button AcceptBookButton = null!;
    private Grid SummaryGrid = null!;
    private Label RetailTotalLabel = null!;
    private Label PrincipalTotalLabel = null!;
    private Label CommissionTotalLabel = null!;
    private Border EmptyItemsCard = null!;
    /// <summary>
    /// Rows come from CreateReconciliationItemView through the BindableLayout template, so nothing
    /// is shown until an ItemsSource is assigned.
    /// </summary>
    private VerticalStackLayout ItemsCollection = null!;
    private VerticalStackLayout FooterPanel = null!;
    private Grid ActionButtonsGrid = null!;
    private Button SaveButton = null!;
    private Button CompleteButton = null!;
    private Border DocumentsCard = null!;
    private Grid ReportButtonsGrid = null!;
    private Button UploadSignedReportButton = null!;
    private Button DownloadSignedReportButton = null!;
    private Grid StockActButtonsGrid = null!;
    private Button UploadSignedStockActButton = null!;
    private Button DownloadSignedStockActButton = null!;
    /// <summary>
    /// Added last to the root Grid, so it draws on top of the scroll view and the background image.
    /// </summary>
    private ActivityIndicator BusyIndicator = null!;

    private void InitializeComponent()
    {
        var textColor = Color.FromArgb("#3D302B");
        var hintColor = Color.FromArgb("#796E68");
        var placeholderColor = Color.FromArgb("#948781");

        Title = "Сверка остатков";
        BackgroundColor = Color.FromArgb("#F7F3EA");
        SizeChanged += Page_SizeChanged;

        Resources.Add("NullableIntConverter", new NullableNonNegativeIntConverter());
        Resources.Add("DecimalConverter", new NonNegativeDecimalConverter());

        var cardStyle = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFFCF7") },
                new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#E8DFD2")) },
                new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
                new Setter { Property = Border.PaddingProperty, Value = new Thickness(14) },
                new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(18) } },
                new Setter
                {
                    Property = VisualElement.ShadowProperty,
                    Value = new Shadow
                    {
                        Brush = new SolidColorBrush(Color.FromArgb("#30000000")),
                        Offset = new Point(0, 4),
                        Radius = 10f,
                        Opacity = 0.16f
                    }
                }
            }
        };
        Resources.Add("Card", cardStyle);

        var inputStyle = new Style(typeof(Border))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White },
                new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#DED6CA")) },
                new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
                new Setter { Property = Border.PaddingProperty, Value = new Thickness(6, 0) },
                new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(12) } }
            }
        };
        Resources.Add("Input", inputStyle);

        Style ButtonStyle(string background, double height, double horizontalPadding) => new Style(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb(background) },
                new Setter { Property = Button.TextColorProperty, Value = textColor },
                new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                new Setter { Property = Button.CornerRadiusProperty, Value = 13 },
                new Setter { Property = VisualElement.HeightRequestProperty, Value = height },
                new Setter { Property = Button.PaddingProperty, Value = new Thickness(horizontalPadding, 0) }
            }
        };

        var primaryButtonStyle = ButtonStyle("#F39A8E", 46, 15);
        var secondaryButtonStyle = ButtonStyle("#F6DA72", 44, 13);
        var quietButtonStyle = ButtonStyle("#E6F6F8", 44, 12);
        Resources.Add("PrimaryButton", primaryButtonStyle);
        Resources.Add("SecondaryButton", secondaryButtonStyle);
        Resources.Add("QuietButton", quietButtonStyle);

        Resources.Add(new Style(typeof(Label))
        {
            Setters =
            {
                new Setter { Property = Label.TextColorProperty, Value = textColor }
            }
        });
        Resources.Add(new Style(typeof(Entry))
        {
            Setters =
            {
                new Setter { Property = Entry.TextColorProperty, Value = textColor },
                new Setter { Property = Entry.PlaceholderColorProperty, Value = placeholderColor },
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent }
            }
        });
        Resources.Add(new Style(typeof(Picker))
        {
            Setters =
            {
                new Setter { Property = Picker.TextColorProperty, Value = textColor },
                new Setter { Property = Picker.TitleColorProperty, Value = placeholderColor }
            }
        });

        Label Caption(string text, double fontSize) =>
            new Label { Text = text, FontSize = fontSize, TextColor = hintColor };

        Border Tile(string background, Thickness padding, string caption, Label valueLabel, int column)
        {
            var tile = new Border
            {
                BackgroundColor = Color.FromArgb(background),
                StrokeThickness = 0,
                Padding = padding,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11) },
                Content = new VerticalStackLayout
                {
                    Spacing = 1,
                    Children =
                    {
                        Caption(caption, 10),
                        valueLabel
                    }
                }
            };
            Grid.SetColumn(tile, column);
            return tile;
        }

        PageTitleLabel = new Label { Text = "Новая сверка", FontSize = 20, FontAttributes = FontAttributes.Bold };
        StateLabel = new Label { Text = "Выберите договор комиссии", FontSize = 12, TextColor = hintColor };
        StatusLabel = new Label { Text = "Черновик", FontSize = 11, FontAttributes = FontAttributes.Bold };
        StatusBadge = new Border
        {
            BackgroundColor = Color.FromArgb("#F8E9A8"),
            StrokeThickness = 0,
            Padding = new Thickness(9, 5),
            IsVisible = false,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11) },
            Content = StatusLabel
        };

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };
        headerGrid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children = { PageTitleLabel, StateLabel }
        });
        headerGrid.Add(StatusBadge, 1, 0);

        ContractPicker = new Picker
        {
            ItemDisplayBinding = new Binding("Display"),
            HorizontalOptions = LayoutOptions.Fill,
            MinimumHeightRequest = 44
        };
        ContractPicker.SelectedIndexChanged += ContractPicker_SelectedIndexChanged;
        ContractHintLabel = new Label { FontSize = 11, TextColor = hintColor };

        var contractStack = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                Caption("Договор комиссии", 11),
                new Border { Style = inputStyle, Content = ContractPicker },
                ContractHintLabel
            }
        };

        PeriodLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold };
        ReconciliationDateLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold };
        PaymentDueLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold };
        PeriodGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 7,
            IsVisible = false,
            Children =
            {
                Tile("#F2ECE4", new Thickness(10, 8), "Период", PeriodLabel, 0),
                Tile("#F2ECE4", new Thickness(10, 8), "Дата сверки", ReconciliationDateLabel, 1),
                Tile("#F2ECE4", new Thickness(10, 8), "Оплатить до", PaymentDueLabel, 2)
            }
        };

        var headerCard = new Border
        {
            Style = cardStyle,
            Margin = new Thickness(2, 2, 2, 0),
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { headerGrid, contractStack, PeriodGrid }
            }
        };

        AcceptBookButton = new Button { Text = "По учёту = факту", Style = quietButtonStyle };
        AcceptBookButton.Clicked += AcceptBookButton_Clicked;

        var summaryHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };
        summaryHeader.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children =
            {
                new Label { Text = "Фактические остатки", FontSize = 17, FontAttributes = FontAttributes.Bold },
                Caption("Продажа рассчитывается автоматически как разница между учётным и фактическим остатком.", 11)
            }
        });
        summaryHeader.Add(AcceptBookButton, 1, 0);

        RetailTotalLabel = new Label { Text = "0 ₽", FontAttributes = FontAttributes.Bold };
        PrincipalTotalLabel = new Label { Text = "0 ₽", FontAttributes = FontAttributes.Bold };
        CommissionTotalLabel = new Label { Text = "0 ₽", FontAttributes = FontAttributes.Bold };
        SummaryGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 7,
            RowSpacing = 7,
            Children =
            {
                Tile("#E6F6F8", new Thickness(9, 7), "Реализация", RetailTotalLabel, 0),
                Tile("#F8F0D6", new Thickness(9, 7), "Комитенту", PrincipalTotalLabel, 1),
                Tile("#FBE2DE", new Thickness(9, 7), "Комиссия", CommissionTotalLabel, 2)
            }
        };

        SummaryCard = new Border
        {
            Style = cardStyle,
            Margin = new Thickness(2, 0, 2, 0),
            IsVisible = false,
            Padding = new Thickness(11),
            Content = new VerticalStackLayout
            {
                Spacing = 9,
                Children = { summaryHeader, SummaryGrid }
            }
        };

        EmptyItemsCard = new Border
        {
            Style = cardStyle,
            Margin = new Thickness(2, 5),
            IsVisible = false,
            Content = new Label
            {
                Text = "На складе комиссионера нет товаров для сверки.",
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = hintColor
            }
        };

        ItemsCollection = new VerticalStackLayout { Spacing = 0 };
        BindableLayout.SetItemTemplate(ItemsCollection, new DataTemplate(CreateReconciliationItemView));

        SaveButton = new Button { Text = "Сохранить черновик", Style = secondaryButtonStyle };
        SaveButton.Clicked += SaveButton_Clicked;
        CompleteButton = new Button { Text = "Завершить сверку", Style = primaryButtonStyle };
        CompleteButton.Clicked += CompleteButton_Clicked;
        ActionButtonsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        ActionButtonsGrid.Add(SaveButton, 0, 0);
        ActionButtonsGrid.Add(CompleteButton, 1, 0);

        var generateReportButton = new Button { Text = "Сформировать", Style = quietButtonStyle };
        generateReportButton.Clicked += GenerateReportButton_Clicked;
        UploadSignedReportButton = new Button { Text = "Загрузить подписанный", Style = secondaryButtonStyle };
        UploadSignedReportButton.Clicked += UploadSignedReportButton_Clicked;
        DownloadSignedReportButton = new Button { Text = "Скачать подписанный", Style = quietButtonStyle };
        DownloadSignedReportButton.Clicked += DownloadSignedReportButton_Clicked;
        ReportButtonsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 7,
            RowSpacing = 7
        };
        ReportButtonsGrid.Add(generateReportButton, 0, 0);
        ReportButtonsGrid.Add(UploadSignedReportButton, 1, 0);
        ReportButtonsGrid.Add(DownloadSignedReportButton, 2, 0);

        var generateStockActButton = new Button { Text = "Сформировать", Style = quietButtonStyle };
        generateStockActButton.Clicked += GenerateStockActButton_Clicked;
        UploadSignedStockActButton = new Button { Text = "Загрузить подписанный", Style = secondaryButtonStyle };
        UploadSignedStockActButton.Clicked += UploadSignedStockActButton_Clicked;
        DownloadSignedStockActButton = new Button { Text = "Скачать подписанный", Style = quietButtonStyle };
        DownloadSignedStockActButton.Clicked += DownloadSignedStockActButton_Clicked;
        StockActButtonsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 7,
            RowSpacing = 7
        };
        StockActButtonsGrid.Add(generateStockActButton, 0, 0);
        StockActButtonsGrid.Add(UploadSignedStockActButton, 1, 0);
        StockActButtonsGrid.Add(DownloadSignedStockActButton, 2, 0);

        DocumentsCard = new Border
        {
            Style = cardStyle,
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children =
                        {
                            new Label { Text = "Итоговые документы сверки", FontSize = 17, FontAttributes = FontAttributes.Bold },
                            Caption("Отчёт комиссионера и акт доступны после завершения сверки.", 11)
                        }
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 7,
                        Children =
                        {
                            new Label { Text = "Отчёт комиссионера", FontAttributes = FontAttributes.Bold },
                            ReportButtonsGrid
                        }
                    },
                    new BoxView { HeightRequest = 1, Color = Color.FromArgb("#E8DFD2") },
                    new VerticalStackLayout
                    {
                        Spacing = 7,
                        Children =
                        {
                            new Label { Text = "Акт сверки остатков", FontAttributes = FontAttributes.Bold },
                            StockActButtonsGrid
                        }
                    }
                }
            }
        };

        FooterPanel = new VerticalStackLayout
        {
            Spacing = 9,
            Margin = new Thickness(2, 7, 2, 2),
            IsVisible = false,
            Children = { ActionButtonsGrid, DocumentsCard }
        };

        PageContainer = new VerticalStackLayout
        {
            Spacing = 9,
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 1050,
            Children = { headerCard, SummaryCard, EmptyItemsCard, ItemsCollection, FooterPanel }
        };

        BusyIndicator = new ActivityIndicator
        {
            IsVisible = false,
            IsRunning = false,
            Color = Color.FromArgb("#F39A8E"),
            WidthRequest = 48,
            HeightRequest = 48,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        Content = new Grid
        {
            Children =
            {
                new Image { Source = ImageSource.FromFile("fonmain.jpg"), Aspect = Aspect.AspectFill },
                new ScrollView { Margin = new Thickness(10, 8, 10, 16), Content = PageContainer },
                BusyIndicator
            }
        };
    }
}
