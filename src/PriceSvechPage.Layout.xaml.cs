/*
 * Builds the price page in code: a background image under a grid with a category and search bar, a
 * hidden site-price settings section holding twelve numeric entries, and a product card list.
 * Controls are stored into fields only at the end.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace BrireLor
{
    public partial class PriceSvechPage : ContentPage
    {
        /// <summary>
        /// Filters and search start at these widths and grow 1:2, so a narrow top bar wraps search
        /// onto its own row.
        /// </summary>
        private const float FiltersColumnBasis = 330;
        private const float SearchColumnBasis = 420;
        private const double FiltersColumnMaximumWidth = 720;
        private const double SearchColumnMaximumWidth = 840;

        private Grid PageContent;
        private Picker Categor;
        /// <summary>
        /// Overlays the picker with InputTransparent set, so taps still reach the picker beneath
        /// it.
        /// </summary>
        private Label ViborPreview;
        private SearchBar SearchBar;
        private VerticalStackLayout SiteSettingsSection;
        private Button SiteSettingsToggle;
        private Border SiteSettingsPanel;
        private Entry AcquiringEntry, TaxEntry, ProfitEntry, ExtraEntry, RoundingEntry, SiteMonthlyEntry, MailMonthlyEntry,
            AdsMonthlyEntry, ProjectedUnitsEntry, AdsPerOrderEntry, DeliveryPerOrderEntry, UnitsPerOrderEntry;
        private Button SiteSettingsSave;
        private CollectionView PriceTable;

        private void InitializeComponent()
        {
            var textPrimary = Color.FromArgb("#202124");
            var textSecondary = Color.FromArgb("#667085");
            var surface = Color.FromArgb("#FFFDFC");

            this.SizeChanged += PriceSvechPage_SizeChanged;
            this.Resources.Add("TextPrimary", textPrimary);
            this.Resources.Add("TextSecondary", textSecondary);
            this.Resources.Add("Surface", surface);
            this.Resources.Add("SurfaceBlue", Color.FromArgb("#E6F6F8"));
            this.Resources.Add("AccentYellow", Color.FromArgb("#F6DA72"));
            this.Resources.Add("AccentCoral", Color.FromArgb("#F39A8E"));
            this.Resources.Add("AccentGreen", Color.FromArgb("#A9DDB7"));
            var filterBorderStyle = new Style(typeof(Border))
            {
                Setters =
                {
                    new Setter { Property = Border.PaddingProperty, Value = new Thickness(10, 4) },
                    new Setter { Property = Border.MarginProperty, Value = new Thickness(5) },
                    new Setter { Property = Border.BackgroundColorProperty, Value = surface },
                    new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#22FFFFFF")) },
                    new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
                    new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(18) } },
                    new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 56d }
                }
            };
            this.Resources.Add("FilterBorderStyle", filterBorderStyle);
            var priceCaptionStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = textSecondary },
                    new Setter { Property = Label.FontSizeProperty, Value = 11d }
                }
            };
            this.Resources.Add("PriceCaptionStyle", priceCaptionStyle);
            var priceValueStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = textPrimary },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                    new Setter { Property = Label.FontSizeProperty, Value = 14d }
                }
            };
            this.Resources.Add("PriceValueStyle", priceValueStyle);

            var RootGrid = new Grid();
            RootGrid.BackgroundColor = Colors.Transparent;

            var Image = new Image();
            Image.Source = ImageSource.FromFile("fonmain.jpg");
            Image.Aspect = Aspect.AspectFill;
            Image.HorizontalOptions = LayoutOptions.Fill;
            Image.VerticalOptions = LayoutOptions.Fill;
            RootGrid.Children.Add(Image);

            var PageContent = new Grid();
            PageContent.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            };
            PageContent.Padding = new Thickness(10, 12);
            PageContent.RowSpacing = 10;
            PageContent.HorizontalOptions = LayoutOptions.Fill;

            var TopPanel = new Border();
            Grid.SetRow(TopPanel, 0);
            TopPanel.Padding = new Thickness(7);
            TopPanel.BackgroundColor = Color.FromArgb("#D9E6F6F8");
            TopPanel.Stroke = new SolidColorBrush(Color.FromArgb("#55FFFFFF"));
            TopPanel.StrokeThickness = 1;
            TopPanel.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(22, 22, 22, 22) };
            var FilterShadow = new Shadow();
            FilterShadow.Brush = Brush.Black;
            FilterShadow.Opacity = 0.18f;
            FilterShadow.Offset = new Point(0, 6);
            FilterShadow.Radius = 16f;
            TopPanel.Shadow = FilterShadow;

            var ContentFlex = new FlexLayout();
            ContentFlex.Direction = FlexDirection.Row;
            ContentFlex.Wrap = FlexWrap.Wrap;
            ContentFlex.AlignItems = FlexAlignItems.Center;
            ContentFlex.JustifyContent = FlexJustify.Center;

            var FiltersColumn = new Border();
            FiltersColumn.Style = filterBorderStyle;
            FlexLayout.SetBasis(FiltersColumn, new FlexBasis(FiltersColumnBasis));
            FlexLayout.SetGrow(FiltersColumn, 1);
            FiltersColumn.MaximumWidthRequest = FiltersColumnMaximumWidth;

            var FiltersLayout = new Grid();
            FiltersLayout.ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            };
            FiltersLayout.ColumnSpacing = 8;

            var CategoryLabel = new Label();
            Grid.SetColumn(CategoryLabel, 0);
            CategoryLabel.Text = "Категория";
            CategoryLabel.Margin = new Thickness(8, 0, 0, 0);
            CategoryLabel.TextColor = textSecondary;
            CategoryLabel.FontSize = 12;
            CategoryLabel.VerticalTextAlignment = TextAlignment.Center;
            FiltersLayout.Children.Add(CategoryLabel);

            var CategoryPickerGrid = new Grid();
            Grid.SetColumn(CategoryPickerGrid, 1);

            var Categor = new Picker();
            Categor.Margin = new Thickness(0);
            Categor.TextColor = textPrimary;
            Categor.BackgroundColor = Colors.Transparent;
            Categor.HorizontalOptions = LayoutOptions.Fill;
            Categor.ItemDisplayBinding = new Binding("category");
            Categor.SelectedIndexChanged += Categor_SelectedIndexChanged;
            CategoryPickerGrid.Children.Add(Categor);

            var ViborPreview = new Label();
            ViborPreview.Text = "Все товары";
            ViborPreview.TextColor = textPrimary;
            ViborPreview.FontSize = 13;
            ViborPreview.InputTransparent = true;
            ViborPreview.HorizontalOptions = LayoutOptions.Center;
            ViborPreview.VerticalOptions = LayoutOptions.Center;
            CategoryPickerGrid.Children.Add(ViborPreview);

            FiltersLayout.Children.Add(CategoryPickerGrid);
            FiltersColumn.Content = FiltersLayout;
            ContentFlex.Add(FiltersColumn);

            var SearchColumn = new Border();
            SearchColumn.Style = filterBorderStyle;
            FlexLayout.SetBasis(SearchColumn, new FlexBasis(SearchColumnBasis));
            FlexLayout.SetGrow(SearchColumn, 2);
            SearchColumn.MaximumWidthRequest = SearchColumnMaximumWidth;

            var SearchBar = new SearchBar();
            SearchBar.Margin = new Thickness(0);
            SearchBar.HeightRequest = 46;
            SearchBar.Placeholder = "Поиск по названию товара";
            SearchBar.PlaceholderColor = textSecondary;
            SearchBar.TextColor = textPrimary;
            SearchBar.BackgroundColor = Colors.Transparent;
            SearchBar.FontSize = 14;
            SearchBar.TextChanged += SearchBar_TextChanged;
            SearchColumn.Content = SearchBar;
            ContentFlex.Add(SearchColumn);
            TopPanel.Content = ContentFlex;
            PageContent.Children.Add(TopPanel);

            var SiteSettingsSection = new VerticalStackLayout();
            Grid.SetRow(SiteSettingsSection, 1);
            SiteSettingsSection.Spacing = 6;
            SiteSettingsSection.IsVisible = false;

            var SiteSettingsToggle = new Button();
            SiteSettingsToggle.Text = "⚙  Настройки цены сайта    +";
            SiteSettingsToggle.BackgroundColor = Color.FromArgb("#F6DA72");
            SiteSettingsToggle.TextColor = Color.FromArgb("#3D302B");
            SiteSettingsToggle.FontAttributes = FontAttributes.Bold;
            SiteSettingsToggle.CornerRadius = 14;
            SiteSettingsToggle.HeightRequest = 44;
            SiteSettingsToggle.HorizontalOptions = LayoutOptions.Fill;
            SiteSettingsToggle.Pressed += SiteSettingsButton_Pressed;
            SiteSettingsToggle.Released += SiteSettingsButton_Released;
            SiteSettingsToggle.Clicked += SiteSettingsToggle_Clicked;
            SiteSettingsSection.Children.Add(SiteSettingsToggle);

            var SiteSettingsPanel = new Border();
            SiteSettingsPanel.IsVisible = false;
            SiteSettingsPanel.Padding = new Thickness(12);
            SiteSettingsPanel.BackgroundColor = Color.FromArgb("#F9FFFDFC");
            SiteSettingsPanel.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            SiteSettingsPanel.StrokeThickness = 1;
            SiteSettingsPanel.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18, 18, 18, 18) };

            var SiteSettingsScroll = new ScrollView();
            SiteSettingsScroll.MaximumHeightRequest = 350;

            var EditorsStack = new VerticalStackLayout();
            EditorsStack.Spacing = 10;

            var PanelTitle = new Label();
            PanelTitle.Text = "Расчёт Target · цена для интернет-магазина";
            PanelTitle.TextColor = Color.FromArgb("#3D302B");
            PanelTitle.FontSize = 16;
            PanelTitle.FontAttributes = FontAttributes.Bold;
            EditorsStack.Children.Add(PanelTitle);

            var PanelHint = new Label();
            PanelHint.Text = "Месячные расходы распределяются на план продаж товаров, расходы на заказ — на среднее число товаров в заказе. Упаковка уже в себестоимости.";
            PanelHint.FontSize = 12;
            PanelHint.TextColor = Color.FromArgb("#667085");
            PanelHint.LineBreakMode = LineBreakMode.WordWrap;
            EditorsStack.Children.Add(PanelHint);

            var EditorsLayout = new FlexLayout();
            EditorsLayout.Direction = FlexDirection.Row;
            EditorsLayout.Wrap = FlexWrap.Wrap;
            EditorsLayout.JustifyContent = FlexJustify.Start;
            EditorsLayout.AlignItems = FlexAlignItems.Start;

            var AcquiringColumn = new VerticalStackLayout();
            AcquiringColumn.Spacing = 3;
            AcquiringColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(AcquiringColumn, new FlexBasis(200));
            FlexLayout.SetGrow(AcquiringColumn, 1);
            var AcquiringLabel = new Label();
            AcquiringLabel.Text = "Эквайринг, %";
            AcquiringLabel.TextColor = Color.FromArgb("#667085");
            AcquiringLabel.FontSize = 12;
            AcquiringColumn.Children.Add(AcquiringLabel);
            var AcquiringBorder = new Border();
            AcquiringBorder.BackgroundColor = Colors.White;
            AcquiringBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            AcquiringBorder.StrokeThickness = 1;
            AcquiringBorder.Padding = new Thickness(9, 0);
            AcquiringBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var AcquiringEntry = new Entry();
            AcquiringEntry.Keyboard = Keyboard.Numeric;
            AcquiringEntry.BackgroundColor = Colors.Transparent;
            AcquiringEntry.TextColor = Color.FromArgb("#3D302B");
            AcquiringEntry.FontSize = 14;
            AcquiringBorder.Content = AcquiringEntry;
            AcquiringColumn.Children.Add(AcquiringBorder);
            EditorsLayout.Add(AcquiringColumn);

            var TaxColumn = new VerticalStackLayout();
            TaxColumn.Spacing = 3;
            TaxColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(TaxColumn, new FlexBasis(200));
            FlexLayout.SetGrow(TaxColumn, 1);
            var TaxLabel = new Label();
            TaxLabel.Text = "Налог, %";
            TaxLabel.TextColor = Color.FromArgb("#667085");
            TaxLabel.FontSize = 12;
            TaxColumn.Children.Add(TaxLabel);
            var TaxBorder = new Border();
            TaxBorder.BackgroundColor = Colors.White;
            TaxBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            TaxBorder.StrokeThickness = 1;
            TaxBorder.Padding = new Thickness(9, 0);
            TaxBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var TaxEntry = new Entry();
            TaxEntry.Keyboard = Keyboard.Numeric;
            TaxEntry.BackgroundColor = Colors.Transparent;
            TaxEntry.TextColor = Color.FromArgb("#3D302B");
            TaxEntry.FontSize = 14;
            TaxBorder.Content = TaxEntry;
            TaxColumn.Children.Add(TaxBorder);
            EditorsLayout.Add(TaxColumn);

            var ProfitColumn = new VerticalStackLayout();
            ProfitColumn.Spacing = 3;
            ProfitColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(ProfitColumn, new FlexBasis(200));
            FlexLayout.SetGrow(ProfitColumn, 1);
            var ProfitLabel = new Label();
            ProfitLabel.Text = "Целевая прибыль, ₽";
            ProfitLabel.TextColor = Color.FromArgb("#667085");
            ProfitLabel.FontSize = 12;
            ProfitColumn.Children.Add(ProfitLabel);
            var ProfitBorder = new Border();
            ProfitBorder.BackgroundColor = Colors.White;
            ProfitBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            ProfitBorder.StrokeThickness = 1;
            ProfitBorder.Padding = new Thickness(9, 0);
            ProfitBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var ProfitEntry = new Entry();
            ProfitEntry.Keyboard = Keyboard.Numeric;
            ProfitEntry.BackgroundColor = Colors.Transparent;
            ProfitEntry.TextColor = Color.FromArgb("#3D302B");
            ProfitEntry.FontSize = 14;
            ProfitBorder.Content = ProfitEntry;
            ProfitColumn.Children.Add(ProfitBorder);
            EditorsLayout.Add(ProfitColumn);

            var ExtraColumn = new VerticalStackLayout();
            ExtraColumn.Spacing = 3;
            ExtraColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(ExtraColumn, new FlexBasis(200));
            FlexLayout.SetGrow(ExtraColumn, 1);
            var ExtraLabel = new Label();
            ExtraLabel.Text = "Прочие расходы на товар, ₽";
            ExtraLabel.TextColor = Color.FromArgb("#667085");
            ExtraLabel.FontSize = 12;
            ExtraColumn.Children.Add(ExtraLabel);
            var ExtraBorder = new Border();
            ExtraBorder.BackgroundColor = Colors.White;
            ExtraBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            ExtraBorder.StrokeThickness = 1;
            ExtraBorder.Padding = new Thickness(9, 0);
            ExtraBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var ExtraEntry = new Entry();
            ExtraEntry.Keyboard = Keyboard.Numeric;
            ExtraEntry.BackgroundColor = Colors.Transparent;
            ExtraEntry.TextColor = Color.FromArgb("#3D302B");
            ExtraEntry.FontSize = 14;
            ExtraBorder.Content = ExtraEntry;
            ExtraColumn.Children.Add(ExtraBorder);
            EditorsLayout.Add(ExtraColumn);

            var RoundingColumn = new VerticalStackLayout();
            RoundingColumn.Spacing = 3;
            RoundingColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(RoundingColumn, new FlexBasis(200));
            FlexLayout.SetGrow(RoundingColumn, 1);
            var RoundingLabel = new Label();
            RoundingLabel.Text = "Округление вверх, ₽";
            RoundingLabel.TextColor = Color.FromArgb("#667085");
            RoundingLabel.FontSize = 12;
            RoundingColumn.Children.Add(RoundingLabel);
            var RoundingBorder = new Border();
            RoundingBorder.BackgroundColor = Colors.White;
            RoundingBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            RoundingBorder.StrokeThickness = 1;
            RoundingBorder.Padding = new Thickness(9, 0);
            RoundingBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var RoundingEntry = new Entry();
            RoundingEntry.Keyboard = Keyboard.Numeric;
            RoundingEntry.BackgroundColor = Colors.Transparent;
            RoundingEntry.TextColor = Color.FromArgb("#3D302B");
            RoundingEntry.FontSize = 14;
            RoundingBorder.Content = RoundingEntry;
            RoundingColumn.Children.Add(RoundingBorder);
            EditorsLayout.Add(RoundingColumn);

            var SiteMonthlyColumn = new VerticalStackLayout();
            SiteMonthlyColumn.Spacing = 3;
            SiteMonthlyColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(SiteMonthlyColumn, new FlexBasis(200));
            FlexLayout.SetGrow(SiteMonthlyColumn, 1);
            var SiteMonthlyLabel = new Label();
            SiteMonthlyLabel.Text = "Содержание сайта, ₽/мес";
            SiteMonthlyLabel.TextColor = Color.FromArgb("#667085");
            SiteMonthlyLabel.FontSize = 12;
            SiteMonthlyColumn.Children.Add(SiteMonthlyLabel);
            var SiteMonthlyBorder = new Border();
            SiteMonthlyBorder.BackgroundColor = Colors.White;
            SiteMonthlyBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            SiteMonthlyBorder.StrokeThickness = 1;
            SiteMonthlyBorder.Padding = new Thickness(9, 0);
            SiteMonthlyBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var SiteMonthlyEntry = new Entry();
            SiteMonthlyEntry.Keyboard = Keyboard.Numeric;
            SiteMonthlyEntry.BackgroundColor = Colors.Transparent;
            SiteMonthlyEntry.TextColor = Color.FromArgb("#3D302B");
            SiteMonthlyEntry.FontSize = 14;
            SiteMonthlyBorder.Content = SiteMonthlyEntry;
            SiteMonthlyColumn.Children.Add(SiteMonthlyBorder);
            EditorsLayout.Add(SiteMonthlyColumn);

            var MailMonthlyColumn = new VerticalStackLayout();
            MailMonthlyColumn.Spacing = 3;
            MailMonthlyColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(MailMonthlyColumn, new FlexBasis(200));
            FlexLayout.SetGrow(MailMonthlyColumn, 1);
            var MailMonthlyLabel = new Label();
            MailMonthlyLabel.Text = "Почта, ₽/мес";
            MailMonthlyLabel.TextColor = Color.FromArgb("#667085");
            MailMonthlyLabel.FontSize = 12;
            MailMonthlyColumn.Children.Add(MailMonthlyLabel);
            var MailMonthlyBorder = new Border();
            MailMonthlyBorder.BackgroundColor = Colors.White;
            MailMonthlyBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            MailMonthlyBorder.StrokeThickness = 1;
            MailMonthlyBorder.Padding = new Thickness(9, 0);
            MailMonthlyBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var MailMonthlyEntry = new Entry();
            MailMonthlyEntry.Keyboard = Keyboard.Numeric;
            MailMonthlyEntry.BackgroundColor = Colors.Transparent;
            MailMonthlyEntry.TextColor = Color.FromArgb("#3D302B");
            MailMonthlyEntry.FontSize = 14;
            MailMonthlyBorder.Content = MailMonthlyEntry;
            MailMonthlyColumn.Children.Add(MailMonthlyBorder);
            EditorsLayout.Add(MailMonthlyColumn);

            var AdsMonthlyColumn = new VerticalStackLayout();
            AdsMonthlyColumn.Spacing = 3;
            AdsMonthlyColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(AdsMonthlyColumn, new FlexBasis(200));
            FlexLayout.SetGrow(AdsMonthlyColumn, 1);
            var AdsMonthlyLabel = new Label();
            AdsMonthlyLabel.Text = "Бюджет рекламы, ₽/мес";
            AdsMonthlyLabel.TextColor = Color.FromArgb("#667085");
            AdsMonthlyLabel.FontSize = 12;
            AdsMonthlyColumn.Children.Add(AdsMonthlyLabel);
            var AdsMonthlyBorder = new Border();
            AdsMonthlyBorder.BackgroundColor = Colors.White;
            AdsMonthlyBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            AdsMonthlyBorder.StrokeThickness = 1;
            AdsMonthlyBorder.Padding = new Thickness(9, 0);
            AdsMonthlyBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var AdsMonthlyEntry = new Entry();
            AdsMonthlyEntry.Keyboard = Keyboard.Numeric;
            AdsMonthlyEntry.BackgroundColor = Colors.Transparent;
            AdsMonthlyEntry.TextColor = Color.FromArgb("#3D302B");
            AdsMonthlyEntry.FontSize = 14;
            AdsMonthlyBorder.Content = AdsMonthlyEntry;
            AdsMonthlyColumn.Children.Add(AdsMonthlyBorder);
            EditorsLayout.Add(AdsMonthlyColumn);

            var ProjectedUnitsColumn = new VerticalStackLayout();
            ProjectedUnitsColumn.Spacing = 3;
            ProjectedUnitsColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(ProjectedUnitsColumn, new FlexBasis(200));
            FlexLayout.SetGrow(ProjectedUnitsColumn, 1);
            var ProjectedUnitsLabel = new Label();
            ProjectedUnitsLabel.Text = "План товаров в месяц, шт.";
            ProjectedUnitsLabel.TextColor = Color.FromArgb("#667085");
            ProjectedUnitsLabel.FontSize = 12;
            ProjectedUnitsColumn.Children.Add(ProjectedUnitsLabel);
            var ProjectedUnitsBorder = new Border();
            ProjectedUnitsBorder.BackgroundColor = Colors.White;
            ProjectedUnitsBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            ProjectedUnitsBorder.StrokeThickness = 1;
            ProjectedUnitsBorder.Padding = new Thickness(9, 0);
            ProjectedUnitsBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var ProjectedUnitsEntry = new Entry();
            ProjectedUnitsEntry.Keyboard = Keyboard.Numeric;
            ProjectedUnitsEntry.BackgroundColor = Colors.Transparent;
            ProjectedUnitsEntry.TextColor = Color.FromArgb("#3D302B");
            ProjectedUnitsEntry.FontSize = 14;
            ProjectedUnitsBorder.Content = ProjectedUnitsEntry;
            ProjectedUnitsColumn.Children.Add(ProjectedUnitsBorder);
            EditorsLayout.Add(ProjectedUnitsColumn);

            var AdsPerOrderColumn = new VerticalStackLayout();
            AdsPerOrderColumn.Spacing = 3;
            AdsPerOrderColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(AdsPerOrderColumn, new FlexBasis(200));
            FlexLayout.SetGrow(AdsPerOrderColumn, 1);
            var AdsPerOrderLabel = new Label();
            AdsPerOrderLabel.Text = "Реклама на заказ, ₽";
            AdsPerOrderLabel.TextColor = Color.FromArgb("#667085");
            AdsPerOrderLabel.FontSize = 12;
            AdsPerOrderColumn.Children.Add(AdsPerOrderLabel);
            var AdsPerOrderBorder = new Border();
            AdsPerOrderBorder.BackgroundColor = Colors.White;
            AdsPerOrderBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            AdsPerOrderBorder.StrokeThickness = 1;
            AdsPerOrderBorder.Padding = new Thickness(9, 0);
            AdsPerOrderBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var AdsPerOrderEntry = new Entry();
            AdsPerOrderEntry.Keyboard = Keyboard.Numeric;
            AdsPerOrderEntry.BackgroundColor = Colors.Transparent;
            AdsPerOrderEntry.TextColor = Color.FromArgb("#3D302B");
            AdsPerOrderEntry.FontSize = 14;
            AdsPerOrderBorder.Content = AdsPerOrderEntry;
            AdsPerOrderColumn.Children.Add(AdsPerOrderBorder);
            EditorsLayout.Add(AdsPerOrderColumn);

            var DeliveryPerOrderColumn = new VerticalStackLayout();
            DeliveryPerOrderColumn.Spacing = 3;
            DeliveryPerOrderColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(DeliveryPerOrderColumn, new FlexBasis(200));
            FlexLayout.SetGrow(DeliveryPerOrderColumn, 1);
            var DeliveryPerOrderLabel = new Label();
            DeliveryPerOrderLabel.Text = "Доставка за счёт магазина, ₽/заказ";
            DeliveryPerOrderLabel.TextColor = Color.FromArgb("#667085");
            DeliveryPerOrderLabel.FontSize = 12;
            DeliveryPerOrderColumn.Children.Add(DeliveryPerOrderLabel);
            var DeliveryPerOrderBorder = new Border();
            DeliveryPerOrderBorder.BackgroundColor = Colors.White;
            DeliveryPerOrderBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            DeliveryPerOrderBorder.StrokeThickness = 1;
            DeliveryPerOrderBorder.Padding = new Thickness(9, 0);
            DeliveryPerOrderBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var DeliveryPerOrderEntry = new Entry();
            DeliveryPerOrderEntry.Keyboard = Keyboard.Numeric;
            DeliveryPerOrderEntry.BackgroundColor = Colors.Transparent;
            DeliveryPerOrderEntry.TextColor = Color.FromArgb("#3D302B");
            DeliveryPerOrderEntry.FontSize = 14;
            DeliveryPerOrderBorder.Content = DeliveryPerOrderEntry;
            DeliveryPerOrderColumn.Children.Add(DeliveryPerOrderBorder);
            EditorsLayout.Add(DeliveryPerOrderColumn);

            var UnitsPerOrderColumn = new VerticalStackLayout();
            UnitsPerOrderColumn.Spacing = 3;
            UnitsPerOrderColumn.Padding = new Thickness(5);
            FlexLayout.SetBasis(UnitsPerOrderColumn, new FlexBasis(200));
            FlexLayout.SetGrow(UnitsPerOrderColumn, 1);
            var UnitsPerOrderLabel = new Label();
            UnitsPerOrderLabel.Text = "Среднее товаров в заказе, шт.";
            UnitsPerOrderLabel.TextColor = Color.FromArgb("#667085");
            UnitsPerOrderLabel.FontSize = 12;
            UnitsPerOrderColumn.Children.Add(UnitsPerOrderLabel);
            var UnitsPerOrderBorder = new Border();
            UnitsPerOrderBorder.BackgroundColor = Colors.White;
            UnitsPerOrderBorder.Stroke = new SolidColorBrush(Color.FromArgb("#DDD4C8"));
            UnitsPerOrderBorder.StrokeThickness = 1;
            UnitsPerOrderBorder.Padding = new Thickness(9, 0);
            UnitsPerOrderBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11, 11, 11, 11) };
            var UnitsPerOrderEntry = new Entry();
            UnitsPerOrderEntry.Keyboard = Keyboard.Numeric;
            UnitsPerOrderEntry.BackgroundColor = Colors.Transparent;
            UnitsPerOrderEntry.TextColor = Color.FromArgb("#3D302B");
            UnitsPerOrderEntry.FontSize = 14;
            UnitsPerOrderBorder.Content = UnitsPerOrderEntry;
            UnitsPerOrderColumn.Children.Add(UnitsPerOrderBorder);
            EditorsLayout.Add(UnitsPerOrderColumn);
            EditorsStack.Children.Add(EditorsLayout);

            var PanelNotice = new Label();
            PanelNotice.Text = "Ноль — расход пока не учитывается. При указании месячных расходов необходим план продаж; при расходах на заказ — среднее число товаров. Доставка по условиям заказа будет настраиваться отдельно.";
            PanelNotice.FontSize = 12;
            PanelNotice.TextColor = Color.FromArgb("#667085");
            PanelNotice.LineBreakMode = LineBreakMode.WordWrap;
            EditorsStack.Children.Add(PanelNotice);

            var SiteSettingsSave = new Button();
            SiteSettingsSave.Text = "Сохранить и пересчитать цены сайта";
            SiteSettingsSave.BackgroundColor = Color.FromArgb("#F39A8E");
            SiteSettingsSave.TextColor = Color.FromArgb("#3D302B");
            SiteSettingsSave.FontAttributes = FontAttributes.Bold;
            SiteSettingsSave.CornerRadius = 12;
            SiteSettingsSave.HeightRequest = 45;
            SiteSettingsSave.HorizontalOptions = LayoutOptions.Fill;
            SiteSettingsSave.Pressed += SiteSettingsButton_Pressed;
            SiteSettingsSave.Released += SiteSettingsButton_Released;
            SiteSettingsSave.Clicked += SiteSettingsSave_Clicked;
            EditorsStack.Children.Add(SiteSettingsSave);
            SiteSettingsScroll.Content = EditorsStack;
            SiteSettingsPanel.Content = SiteSettingsScroll;
            SiteSettingsSection.Children.Add(SiteSettingsPanel);
            PageContent.Children.Add(SiteSettingsSection);

            var PriceTable = new CollectionView();
            Grid.SetRow(PriceTable, 2);
            PriceTable.Margin = new Thickness(0, 2);
            PriceTable.SelectionMode = SelectionMode.None;
            PriceTable.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;
            PriceTable.Scrolled += PriceTable_Scrolled;
            PriceTable.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                Span = 1,
                HorizontalItemSpacing = 14,
                VerticalItemSpacing = 14
            };

            var PriceEmptyPanel = new Border();
            PriceEmptyPanel.Margin = new Thickness(8, 30);
            PriceEmptyPanel.Padding = new Thickness(28);
            PriceEmptyPanel.MaximumWidthRequest = 520;
            PriceEmptyPanel.HorizontalOptions = LayoutOptions.Center;
            PriceEmptyPanel.BackgroundColor = Color.FromArgb("#EBFFFDFC");
            PriceEmptyPanel.StrokeThickness = 0;
            PriceEmptyPanel.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20, 20, 20, 20) };
            var PriceEmptyStack = new VerticalStackLayout();
            PriceEmptyStack.Spacing = 7;
            var PriceEmptyTitle = new Label();
            PriceEmptyTitle.Text = "Товары не найдены";
            PriceEmptyTitle.FontSize = 18;
            PriceEmptyTitle.FontAttributes = FontAttributes.Bold;
            PriceEmptyTitle.TextColor = textPrimary;
            PriceEmptyTitle.HorizontalTextAlignment = TextAlignment.Center;
            PriceEmptyStack.Children.Add(PriceEmptyTitle);
            var PriceEmptyHint = new Label();
            PriceEmptyHint.Text = "Измените категорию или поисковый запрос";
            PriceEmptyHint.TextColor = textSecondary;
            PriceEmptyHint.HorizontalTextAlignment = TextAlignment.Center;
            PriceEmptyStack.Children.Add(PriceEmptyHint);
            PriceEmptyPanel.Content = PriceEmptyStack;
            PriceTable.EmptyView = PriceEmptyPanel;

            PriceTable.ItemTemplate = CreateProductCardTemplate();
            PageContent.Children.Add(PriceTable);
            RootGrid.Children.Add(PageContent);
            this.Content = RootGrid;

            this.PageContent = PageContent;
            this.Categor = Categor;
            this.ViborPreview = ViborPreview;
            this.SearchBar = SearchBar;
            this.SiteSettingsSection = SiteSettingsSection;
            this.SiteSettingsToggle = SiteSettingsToggle;
            this.SiteSettingsPanel = SiteSettingsPanel;
            this.AcquiringEntry = AcquiringEntry;
            this.TaxEntry = TaxEntry;
            this.ProfitEntry = ProfitEntry;
            this.ExtraEntry = ExtraEntry;
            this.RoundingEntry = RoundingEntry;
            this.SiteMonthlyEntry = SiteMonthlyEntry;
            this.MailMonthlyEntry = MailMonthlyEntry;
            this.AdsMonthlyEntry = AdsMonthlyEntry;
            this.ProjectedUnitsEntry = ProjectedUnitsEntry;
            this.AdsPerOrderEntry = AdsPerOrderEntry;
            this.DeliveryPerOrderEntry = DeliveryPerOrderEntry;
            this.UnitsPerOrderEntry = UnitsPerOrderEntry;
            this.SiteSettingsSave = SiteSettingsSave;
            this.PriceTable = PriceTable;
        }
    }
}
