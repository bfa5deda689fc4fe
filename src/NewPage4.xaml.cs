/*
 * Builds a sale-entry page entirely in code. It has a sale-details grid with a warehouse picker,
 * date, total, payment picker and calculate button, then five hidden product lists, each under its
 * own section button, then sell and cancel buttons. The constructor first builds the controls
 * through InitializeComponent. It then gives each list an item template whose minus and plus
 * buttons call DecrAdder and IncrAdder with five flags that name the category, and whose entry
 * passes finished input to UpdateWithEntry. The page keeps per-category item lists, warehouse
 * lists and item-to-quantity dictionaries as state for the handlers, and every list takes its
 * items from DataItems.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using System.Text.Json;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;

namespace BrireLor;
public partial class NewPage4 : ContentPage
{
    /// <summary>
    /// Per-category item lists: Melts, Form, Cont, Car and Diffu each get a full list here and a
    /// filtered list of the same type below.
    /// </summary>
    private List<Melts> products = new List<Melts>();
    private List<Form> productsF = new List<Form>();
    private List<Cont> productsC = new List<Cont>();
    private List<Car> productsCar = new List<Car>();
    private List<Diffu> productsD = new List<Diffu>();
    private List<Melts> filteredProducts = new List<Melts>();
    private List<Form> filteredProductsForm = new List<Form>();
    private List<Cont> filteredProductsCont = new List<Cont>();
    private List<Car> filteredProductsCar = new List<Car>();
    private List<Diffu> filteredProductsDif = new List<Diffu>();
    /// <summary>
    /// Warehouse records kept per category, all as Sklad lists.
    /// </summary>
    private List<Sklad> MeltsSklad = new List<Sklad>();
    private List<Sklad> FormSklad = new List<Sklad>();
    private List<Sklad> ContSklad = new List<Sklad>();
    private List<Sklad> CarSklad = new List<Sklad>();
    private List<Sklad> DiffuSklad = new List<Sklad>();

    /// <summary>
    /// Chosen quantity per item, keyed by the item object itself, so lookups follow each item
    /// type's own equality; the row templates read these when they fill their entry fields.
    /// </summary>
    private Dictionary<Melts, int> MeltsQuantities = new Dictionary<Melts, int>();
    private Dictionary<Form, int> FormQuantities = new Dictionary<Form, int>();
    private Dictionary<Cont, int> ContQuantities = new Dictionary<Cont, int>();
    private Dictionary<Car, int> CarQuantities = new Dictionary<Car, int>();
    private Dictionary<Diffu, int> DiffuQuantities = new Dictionary<Diffu, int>();


    private List<int> Adders = new List<int>();

    private List<SaleItem> allItems = new List<SaleItem>();

    AddProd PageAddProd;
    CandleContVar CandleContVarPage;
    CandleMeltsVar CandleMeltsVarPage;
    CandleFormVar CandleFormVarPage;
    CarPerfVar CarPerfVarPage;
    DiffuVar DiffuVarPage;
    PlastView plastView;
    SaleView saleView;
    private SaleItem saleItem;
    Goods goods;
    HttpClient httpClient = new HttpClient();
    /// <summary>
    /// Set once when the page is constructed, so it holds the page's creation time rather than the
    /// time of a later sale.
    /// </summary>
    DateTime data_prod = DateTime.Now;
    /// <summary>
    /// Text form of the configured API base address, read once when the page is constructed.
    /// </summary>
    string pathJson2 = BrireLor.Services.ApiConfiguration.BaseAddress.ToString();

    /// <summary>
    /// Assigned only inside InitializeComponent; they stay null until it has run.
    /// </summary>
    private Grid dataProd;
    private Picker SkladProd;
    private DatePicker dProd;
    private Entry SumProd;
    private Button Poschit;
    private Picker Payment;
    private CollectionView ContView;
    private CollectionView CarView;
    private CollectionView MeltsView;
    private CollectionView FormView;
    private CollectionView DiffuView;

    private List<DataGroup> _dataItems;
    /// <summary>
    /// All five product lists bind their ItemsSource to this property's name, so assigning a new
    /// list raises a change and refreshes them, while adding to or removing from the current list
    /// in place raises nothing.
    /// </summary>
    public List<DataGroup> DataItems
    {
        get { return _dataItems; }
        set { _dataItems = value; OnPropertyChanged(); }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Hides the base method so one change is reported both to this class's own PropertyChanged
    /// subscribers and through the base BindableObject notification that MAUI bindings follow;
    /// CallerMemberName supplies the name, so a call from the DataItems setter reports "DataItems".
    /// </summary>
    protected new void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        base.OnPropertyChanged(propertyName);
    }
    public NewPage4()
    {
        // Must come first: the template assignments below dereference ContView, CarView,
        // MeltsView, FormView and DiffuView, which are only created here.
        InitializeComponent();
        // The factory runs once for each row the list creates, so every row gets its own buttons
        // and entry; the other four lists repeat this shape and differ only in the flags and the
        // quantity dictionary.
        ContView.ItemTemplate = new DataTemplate( () =>
        {
            Label nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "Name");
            
            Label priceLabel = new Label();
            priceLabel.SetBinding(Label.TextProperty, "ColProd");
            
            Button AdderDecr = new Button
            {
                Text = "-",
                TextColor = Colors.Red,
                FontAttributes = FontAttributes.Bold
            };
            // The flag position tells DecrAdder and IncrAdder which list the click came from:
            // Form, Cont, Diffu, Melts and Car set the first through fifth flag respectively, so
            // this list sets the second.
            AdderDecr.Clicked += (sender, e) => DecrAdder(false, true, false, false, false);
            Button AdderIncr = new Button
            {
                Text = "+",
                TextColor = Colors.Green,
                FontAttributes = FontAttributes.Bold
            };
            AdderIncr.Clicked += (sender, e) => IncrAdder(false, true, false, false, false);

            Entry ColProdEntry = new Entry
            {
                Text = "0",
                Keyboard = Keyboard.Numeric,
            };
            // Replaces the initial "0" once, when the row is built, by testing the list view's own
            // BindingContext rather than the row's item. The stored count shows only if that
            // context is a Cont with an entry in ContQuantities; otherwise the field shows "~".
            ColProdEntry.Text = ContView.BindingContext is Cont cont && ContQuantities.ContainsKey(cont) ? ContQuantities[cont].ToString() : "~";
            ColProdEntry.Completed += (sender, e) => UpdateWithEntry(sender, e);
            // Focusing any quantity entry hides the sale-details grid and maxsize; nothing here
            // shows them again.
            ColProdEntry.Focused += (sender, e) =>
            {
                dataProd.IsVisible = false;
                maxsize.IsVisible = false;
            };

            var nameBind = new Binding("Name", BindingMode.OneWay);
            nameLabel.SetBinding(Label.TextProperty, nameBind);
            var priceBind = new Binding("Price", BindingMode.OneWay);
            priceLabel.SetBinding(Label.TextProperty, priceBind);

            return new StackLayout
            {
                Children = { nameLabel, AdderDecr ,ColProdEntry, AdderIncr}
            };

        });

        

        // Same row layout as the container list; its buttons set the fifth flag and its entry
        // checks CarQuantities.
        CarView.ItemTemplate = new DataTemplate(() =>
        {

            Label nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "Name");

            Label priceLabel = new Label();
            priceLabel.SetBinding(Label.TextProperty, "ColProd");

            Button AdderDecr = new Button
            {
                Text = "-",
                TextColor = Colors.Red,
                FontAttributes = FontAttributes.Bold
            };
            AdderDecr.Clicked += (sender, e) => DecrAdder(false, false, false, false, true);
            Button AdderIncr = new Button
            {
                Text = "+",
                TextColor = Colors.Green,
                FontAttributes = FontAttributes.Bold
            };
            AdderIncr.Clicked += (sender, e) => IncrAdder(false, false, false, false, true);

            Entry ColProdEntry = new Entry
            {
                Text = "0",
                Keyboard = Keyboard.Numeric,
            };
            ColProdEntry.Text = CarView.BindingContext is Car car && CarQuantities.ContainsKey(car) ? CarQuantities[car].ToString() : "~";
            ColProdEntry.Completed += (sender, e) => UpdateWithEntry(sender, e);
            ColProdEntry.Focused += (sender, e) =>
            {
                dataProd.IsVisible = false;
                maxsize.IsVisible = false;
            };

            var nameBind = new Binding("Name", BindingMode.OneWay);
            nameLabel.SetBinding(Label.TextProperty, nameBind);
            var priceBind = new Binding("Price", BindingMode.OneWay);
            priceLabel.SetBinding(Label.TextProperty, priceBind);

            return new StackLayout
            {
                Children = { nameLabel, AdderDecr ,ColProdEntry, AdderIncr}
            };

        });
        // Same row layout; the fourth flag marks this list, and its entry checks MeltsQuantities.
        MeltsView.ItemTemplate = new DataTemplate(() =>
        {

            Label nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "Name");

            Label priceLabel = new Label();
            priceLabel.SetBinding(Label.TextProperty, "ColProd");

            Button AdderDecr = new Button
            {
                Text = "-",
                TextColor = Colors.Red,
                FontAttributes = FontAttributes.Bold
            };
            AdderDecr.Clicked += (sender, e) => DecrAdder(false, false, false, true, false);
            Button AdderIncr = new Button
            {
                Text = "+",
                TextColor = Colors.Green,
                FontAttributes = FontAttributes.Bold
            };
            AdderIncr.Clicked += (sender, e) => IncrAdder(false, false, false, true, false);

            Entry ColProdEntry = new Entry
            {
                Text = "0",
                Keyboard = Keyboard.Numeric,
            };
            ColProdEntry.Text = MeltsView.BindingContext is Melts melts && MeltsQuantities.ContainsKey(melts) ? MeltsQuantities[melts].ToString() : "~";
            ColProdEntry.Completed += (sender, e) => UpdateWithEntry(sender, e);
            ColProdEntry.Focused += (sender, e) =>
            {
                dataProd.IsVisible = false;
                maxsize.IsVisible = false;
            };

            var nameBind = new Binding("Name", BindingMode.OneWay);
            nameLabel.SetBinding(Label.TextProperty, nameBind);
            var priceBind = new Binding("Price", BindingMode.OneWay);
            priceLabel.SetBinding(Label.TextProperty, priceBind);

            return new StackLayout
            {
                Children = { nameLabel, AdderDecr ,ColProdEntry, AdderIncr}
            };

        });

        // Same row layout; the first flag marks this list, and its entry checks FormQuantities.
        FormView.ItemTemplate = new DataTemplate(() =>
        {

            Label nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "Name");

            Label priceLabel = new Label();
            priceLabel.SetBinding(Label.TextProperty, "stat");

            Button AdderDecr = new Button
            {
                Text = "-",
                TextColor = Colors.Red,
                FontAttributes = FontAttributes.Bold
            };
            AdderDecr.Clicked += (sender, e) => DecrAdder(true, false, false, false, false);
            Button AdderIncr = new Button
            {
                Text = "+",
                TextColor = Colors.Green,
                FontAttributes = FontAttributes.Bold
            };
            AdderIncr.Clicked += (sender, e) => IncrAdder(true, false, false, false, false);

            Entry ColProdEntry = new Entry
            {
                Text = "0",
                Keyboard = Keyboard.Numeric,
            };
            ColProdEntry.Text = FormView.BindingContext is Form form && FormQuantities.ContainsKey(form) ? FormQuantities[form].ToString() : "~";
            ColProdEntry.Completed += (sender, e) => UpdateWithEntry(sender, e);
            ColProdEntry.Focused += (sender, e) =>
            {
                dataProd.IsVisible = false;
                maxsize.IsVisible = false;
            };

            var nameBind = new Binding("Name", BindingMode.OneWay);
            nameLabel.SetBinding(Label.TextProperty, nameBind);
            var priceBind = new Binding("Price", BindingMode.OneWay);
            priceLabel.SetBinding(Label.TextProperty, priceBind);

            return new StackLayout
            {
                Children = { nameLabel, AdderDecr ,ColProdEntry, AdderIncr }
            };

        });

        // Same row layout; the third flag marks this list, and its entry checks DiffuQuantities.
        DiffuView.ItemTemplate = new DataTemplate(() =>
        {
            
            Label nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, "Name");

            Label priceLabel = new Label();
            priceLabel.SetBinding(Label.TextProperty, "ColProd");

            Button AdderDecr = new Button
            {
                Text = "-",
                TextColor = Colors.Red,
                FontAttributes = FontAttributes.Bold
            };
            AdderDecr.Clicked += (sender, e) => DecrAdder(false,false, true, false, false);
            Button AdderIncr = new Button
            {
                Text = "+",
                TextColor = Colors.Green,
                FontAttributes = FontAttributes.Bold
            };
            AdderIncr.Clicked += (sender, e) => IncrAdder(false, false, true, false, false);

            Entry ColProdEntry = new Entry
            {
                Text = "0",
                Keyboard = Keyboard.Numeric,
            };

            ColProdEntry.Text = DiffuView.BindingContext is Diffu diffu && DiffuQuantities.ContainsKey(diffu) ? DiffuQuantities[diffu].ToString() : "~";
            ColProdEntry.Completed += (sender, e) => UpdateWithEntry(sender, e);
            ColProdEntry.Focused += (sender, e) =>
            {
                dataProd.IsVisible = false;
                maxsize.IsVisible = false;
            };

            var nameBind = new Binding("Name", BindingMode.OneWay);
            nameLabel.SetBinding(Label.TextProperty, nameBind);
            var priceBind = new Binding("Price", BindingMode.OneWay);
            priceLabel.SetBinding(Label.TextProperty, priceBind);

            return new StackLayout
            {
                Children = { nameLabel, AdderDecr ,ColProdEntry, AdderIncr }
            };

        }); 
    }

    /// <summary>
    /// Builds the page's whole control tree in code and assigns the control fields, so it must run
    /// before anything uses them. Every section button, the sale-details one included, goes to
    /// Button_Clicked, and each product list starts hidden with its ItemsSource bound to DataItems.
    /// The details grid has two equal columns and three auto rows, filled with Add(view, column,
    /// row): warehouse and date in row 0, total and payment in row 1, the calculate button
    /// (Button_Clicked_2) in row 2. Sell and cancel go to Button_Clicked_1 and Button_Clicked_3,
    /// and everything sits in one ScrollView.
    /// </summary>
    private void InitializeComponent()
    {
        Button SectionButton(string text)
        {
            Button button = new Button
            {
                Text = text,
                Margin = new Thickness(3),
                BackgroundColor = Colors.MistyRose,
                TextColor = Colors.Black
            };
            button.Clicked += Button_Clicked;
            return button;
        }

        CollectionView ProductView()
        {
            CollectionView view = new CollectionView
            {
                IsVisible = false
            };
            view.SetBinding(ItemsView.ItemsSourceProperty, "DataItems");
            return view;
        }

        Button close = SectionButton("Данные продажи");

        dataProd = new Grid
        {
            Padding = new Thickness(5),
            IsVisible = false,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };

        SkladProd = new Picker
        {
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            Title = "Склад продажи",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(5, 5, 5, 5)
        };
        SkladProd.SelectedIndexChanged += SkladProd_SelectedIndexChanged;
        dataProd.Add(SkladProd, 0, 0);

        dProd = new DatePicker
        {
            TextColor = Colors.Black,
            BackgroundColor = Colors.White,
            Margin = new Thickness(1, 1, 1, 1),
            HorizontalOptions = LayoutOptions.Fill
        };
        StackLayout dataFrm = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Margin = new Thickness(5, 5, 5, 5),
            Children =
            {
                new Label
                {
                    TextColor = Colors.Black,
                    Text = "Дата продажи: ",
                    BackgroundColor = Colors.White,
                    Margin = new Thickness(1, 1, 1, 1)
                },
                dProd
            }
        };
        dataProd.Add(dataFrm, 1, 0);

        SumProd = new Entry
        {
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            Placeholder = "Сумма продажи",
            PlaceholderColor = Colors.Gray,
            Margin = new Thickness(1, 1, 1, 1)
        };
        StackLayout frm = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Margin = new Thickness(5, 5, 5, 5),
            Children =
            {
                new Label
                {
                    Text = "Итого: ",
                    TextColor = Colors.Black,
                    BackgroundColor = Colors.White,
                    Margin = new Thickness(1, 1, 1, 1)
                },
                SumProd
            }
        };
        dataProd.Add(frm, 0, 1);

        Poschit = new Button
        {
            Text = "Посчитать",
            TextColor = Colors.Black,
            BackgroundColor = Colors.LightGoldenrodYellow,
            BorderColor = Colors.Black,
            Margin = new Thickness(1, 1, 1, 1)
        };
        Poschit.Clicked += Button_Clicked_2;
        dataProd.Add(Poschit, 0, 2);

        Payment = new Picker
        {
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            Title = "Способ оплаты",
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(5, 5, 5, 5)
        };
        Payment.Items.Add("Наличные");
        Payment.Items.Add("Безнал");
        dataProd.Add(Payment, 1, 1);

        ContView = ProductView();
        CarView = ProductView();
        MeltsView = ProductView();
        FormView = ProductView();
        DiffuView = ProductView();

        Button SellOut = new Button
        {
            Text = "Продать",
            TextColor = Colors.Black,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(3),
            BackgroundColor = Colors.CornflowerBlue
        };
        SellOut.Clicked += Button_Clicked_1;

        Button Cancel = new Button
        {
            Text = "Отмена",
            TextColor = Colors.Black,
            Margin = new Thickness(3),
            FontAttributes = FontAttributes.Italic,
            BackgroundColor = Colors.OrangeRed
        };
        Cancel.Clicked += Button_Clicked_3;

        StackLayout bottomLayout = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Children =
            {
                close,
                dataProd,
                SectionButton("Контейнерные свечи"),
                ContView,
                SectionButton("Автомобильный парфюм"),
                CarView,
                SectionButton("Мелтсы"),
                MeltsView,
                SectionButton("Формовые свечи"),
                FormView,
                SectionButton("Диффузоры"),
                DiffuView,
                SellOut,
                Cancel
            }
        };

        Content = new ScrollView
        {
            Content = bottomLayout
        };
    }
}
