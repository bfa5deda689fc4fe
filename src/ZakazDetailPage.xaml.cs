/*
 * Shows one order and its line items, fetched by the order number stored in Preferences under
 * "ZakazNomber" together with the "UserMode" value. The constructor makes the page its own binding
 * context, fills the number label, then starts LoadZak and LoadData without awaiting them, so both
 * requests run side by side and fill the controls whenever they finish. LoadZak writes the order
 * fields straight into named controls and selects picker entries by matching the stored text
 * against fixed option lists. LoadData copies detail rows into DataItems for the list view. The
 * save handler reads the same controls back and sends them through PlusZak.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace BrireLor;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ZakazDetailPage : ContentPage, INotifyPropertyChanged
{
    public ObservableCollection<DataZak> DataZaks { get; set; } = new ObservableCollection<DataZak>();
    public class DataZak
    {
        public string? Nomber { get; set; }
        public string? Client { get; set; }
        public DateOnly Date { get; set; }
        public string? Contact { get; set; }
        public int Summ { get; set; }
        public string? TypePayment { get; set; }
        public string? StatusPayment { get; set; }
        public string? Status { get; set; }
        public string? Commentariy { get; set; }
        public string? Delivery { get; set; }
    }

    /// <summary>
    /// One service instance serves both reads and the save.
    /// </summary>
    readonly Zakazi _apiServices = new Zakazi();
    public ObservableCollection<DataItem> DataItems { get; set; } = new ObservableCollection<DataItem>();
   
    /// <summary>
    /// One row of the items list, copied field by field from a ZakDetail in LoadData.
    /// </summary>
    public class DataItem
    {
        public long id {  get; set; }
        public string? Nomber { get; set; }
        public string? Name { get; set; }
        public string? Category { get; set; }
        public int Kolv { get; set; }
        public int Cost { get; set; }
        public string? Podzak { get; set; }
    }
    private string _userText;
    public string UserText
    {
        get { return _userText; }
        set
        {
            if (_userText != value)
            {
                _userText = value;
                OnPropertyChanged(nameof(UserText));
            }
        }
    }

    /// <summary>
    /// The starting height of 40 equals two lines at the 20 per line used in Comment_TextChanged.
    /// </summary>
    private double _editorHeight = 40;
    public double EditorHeight
    {
        get => _editorHeight;
        set
        {
            if (_editorHeight != value)
            {
                _editorHeight = value;
                OnPropertyChanged(nameof(EditorHeight));
            }
        }
    }

    /// <summary>
    /// Splitting on '\n' gives one more piece than there are newlines, so "a\nb\nc" gives 3 pieces
    /// and a height of 60, and empty text gives 1 piece and 20. Null text leaves the height as it
    /// was.
    /// </summary>
    private void Comment_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (e.NewTextValue == null)
        {
            return;
        }

        int lineCount = e.NewTextValue.Split('\n').Length;
        double lineHeight = 20; // Высота одной строки (можно подправить)
        EditorHeight = lineCount * lineHeight;
    }
    public ZakazDetailPage()
	{
        InitializeComponent();

        // Установка DataContext (или свойств) перед или в конструкторе
        BindingContext = this;

        ZakazNomb.Text = Preferences.Get("ZakazNomber", "");
        // Both loaders are async void, so the constructor returns before any data arrive, and each
        // loader catches its own errors and shows them in an alert.
        LoadZak();
        LoadData();
    }
    //Закрыть страницу
    private void Button_Clicked(object sender, EventArgs e)
    {
        Navigation.PopModalAsync();
    }

    //Загрузка заказа
    private async void LoadZak()
    {
        try
        {
            DataZaks.Clear();
            // A missing preference is read as an empty string, which is what gets sent to the
            // service.
            List<Zakaz> DataZ = await _apiServices.ReadingZakaz(Preferences.Get("ZakazNomber","") , Preferences.Get("UserMode", ""));
            // Every returned order writes to the same controls, so if several come back the last
            // one's values stay on screen.
            foreach (Zakaz z in DataZ) 
            {
                Client.Text = z.заказчик.ToString();
                ZakazDate.Text = z.дата_заказа.ToString();
                Contact.Text = z.контакт.ToString();
                List<string> status = new() { "Принят", "В работе", "Готов", "Доставляется", "Доставлен", "Завершён", "Отменён" };
                ZakazStatus.ItemsSource = status;
                // IndexOf needs an exact text match; a status outside this list leaves the picker
                // with no selection, and the save handler then refuses to save.
                int index = status.IndexOf(z.статус);
                if (index >= 0)
                {
                    ZakazStatus.SelectedIndex = index; // Установите выбранный элемент
                }
                List<string> type = new() { "Наличные", "Безнал" };
                TypeOplaty.ItemsSource = type;
                int indexType = type.IndexOf(z.тип_оплаты);
                if (indexType >= 0)
                {
                    TypeOplaty.SelectedIndex = indexType; // Установите выбранный элемент
                }
                List<string> statu = new() { "Не оплачен", "Оплачен" };
                StatusOplaty.ItemsSource = statu;
                int indexStatu = statu.IndexOf(z.статус_оплаты);
                if (indexStatu >= 0)
                {
                    StatusOplaty.SelectedIndex = indexStatu; // Установите выбранный элемент
                }

                SummItog.Text = z.сумма.ToString();
                Comment.Text = z.комментарий.ToString();
                //содержимое пикера
                List<string> deliv = new() { "Самовывоз", "Доставка", "Отправка" };
                Delivery.ItemsSource = deliv;
                int indexDeliv = deliv.IndexOf(z.доставка);
                if (indexDeliv >= 0)
                {
                    Delivery.SelectedIndex = indexDeliv; // Установите выбранный элемент
                }
            };

        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка", ex.Message, "ОК");
        }
    }

    private async void LoadData()
    {
        try
        {
            DataItems.Clear();
            List<ZakDetail> Data = await _apiServices.ReadingDetailZak(Preferences.Get("ZakazNomber", ""), Preferences.Get("UserMode", ""));
            foreach (ZakDetail zd in Data)
            {
                DataItems.Add(new DataItem()
                {
                    id =zd.id,
                    Nomber = zd.номер,
                    Name = zd.наименование,
                    Category = zd.категория,
                    Kolv = zd.количество,
                    Cost = zd.стоимость,
                    Podzak = zd.под_заказ
                });
            }
            // The collection is assigned after it is filled; since it is observable, later changes
            // would also reach the view.
            TovaryView.ItemsSource = DataItems;
        }
        catch (Exception ex) 
        {
            await DisplayAlert("Ошибка", ex.Message, "ОК");
        }
    }

    //Сохранить
    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        // Any picker left unselected stops the save, including one whose loaded value matched none
        // of its options.
        if (ZakazStatus.SelectedIndex < 0 || TypeOplaty.SelectedIndex < 0 || StatusOplaty.SelectedIndex < 0 || Delivery.SelectedIndex < 0)
        {
            await DisplayAlert("Ошибка", "Ошибка сохранения", "Ок");
            return;
        }
        string statuz = ZakazStatus.Items[ZakazStatus.SelectedIndex];
        string client = Client.Text;
        string contact = Contact.Text;
        string summ = SummItog.Text;
        string type = TypeOplaty.Items[TypeOplaty.SelectedIndex];
        string statup = StatusOplaty.Items[StatusOplaty.SelectedIndex];
        string delivery = Delivery.Items[Delivery.SelectedIndex];
        string comment = Comment.Text;
        // The date sent is the order date shown on the screen; today's date is used only if it cannot be read.
        DateOnly dat = DateOnly.FromDateTime(DateTime.Now);
        // TryParse uses the current culture, the same one ToString used when LoadZak wrote the
        // date into this label.
        if (DateTime.TryParse(ZakazDate.Text, out DateTime parsedDate))
        {
            dat = DateOnly.FromDateTime(parsedDate);
        }

        // The sum text goes through Convert.ToInt32, so it must hold an integer; here the user
        // mode comes before the order number, the reverse of the two read calls.
        bool result = await _apiServices.PlusZak(Preferences.Get("UserMode", ""), Preferences.Get("ZakazNomber", ""), client, dat, contact, Convert.ToInt32(summ), type, statup, statuz, comment, delivery);
        if (result == true)
        {
            await DisplayAlert("Сохранено", "Изменения в заказе сохранены!", "Ок");
        }
        else
        {
            await DisplayAlert("Ошибка", "Ошибка сохранения", "Ок");
        }
    }


    /// <summary>
    /// Declared with new, this event hides the one inherited from the page; UserText and
    /// EditorHeight raise it through the OnPropertyChanged below.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    protected new void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
