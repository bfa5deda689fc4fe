/*
 * Builds a shipment page in code: a pair of pickers for the source and target warehouse, five
 * product tables bound to collections on the shared ObservableCollectionList singleton, and
 * buttons that drive a shipment through the HTTP client held in validateTokModel.SKLAD_MODE_TOK.
 * Row buttons copy a tapped product into the singleton's CarItems shipment list. The count button
 * opens a shipment on the server when none is under way, then reloads and saves every product
 * table. The ship button posts each shipment row, then calls AddTov and UpdateSum with the UID
 * from GetOTG. The finalizer reads the shared token state and the stored shipment id to call
 * ReturnShipmentToSklad.
 */
using NorlaRelModels.Classes;
using NorlaRelModels.SkladModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace BrireLor;

public partial class NewPage5 : ContentPage
{
    // Идентификатор текущей отгрузки
    private int _currentOtgruzId;

    // Список товаров для этой отгрузки (сохраняет количество, чтобы потом правильно вернуть на склад)
    private List<KeyValuePair<string, int>> _otgruzedItems;


    /// <summary>
    /// Each Set call writes to a control field, so InitializeComponent must run first. The returned
    /// tasks are not awaited, but none of these methods awaits on its normal path, so each finishes
    /// before the next starts.
    /// </summary>
    public NewPage5()
	{
		InitializeComponent();
        SetSkladFrom();
        // At construction SoSklada has no selection, so SelectedIndex is -1.
        // CheckSelectedSkladexer then returns null, and NaSklad starts with no items.
        SetSkladTo();
        SetOptionParfum();
        SetOptionCont();
        SetOptionMelts();
        SetOptionForm();
        SetOptionDif();
    }

    /// <summary>
    /// Runs on the garbage collector's finalizer thread at no fixed time. It acts only when a token
    /// model exists and its OTG_BEGIN equals "yes". It passes _currentOtgruzId, which is still 0 if
    /// Button_Clicked_2 never stored a server id.
    /// </summary>
    ~NewPage5()
    { 
        if(validateTokModel.SKLAD_MODE_TOK != null && validateTokModel.SKLAD_MODE_TOK.OTG_BEGIN == "yes") 
        {
            ReturnShipmentToSklad(_currentOtgruzId);
        }
    }

    //-------------------------------------------------------------------------------
    #region Отображение таблиц в datagridview
    //------------------Таблица контейнерных свечей---------------------------
    private async Task SetOptionCont()
    {
        // The view keeps the collection object held at this moment. A later assignment of a new
        // object to ContleItems is not seen by ContView until ItemsSource is set again.
        ContView.ItemsSource = ObservableCollectionList.GetInstance().ContleItems;
    }
    //------------------Таблица мелтсов--------------------------
    private async Task SetOptionMelts()
    {
        MeltsView.ItemsSource = ObservableCollectionList.GetInstance().MeltItems;
    }
    //-------------------Таблица формовых свечей---------------------------
    private async Task SetOptionForm()
    {
        FormView.ItemsSource = ObservableCollectionList.GetInstance().FormItems;
    }
    //--------------------Таблица диффузоров--------------------
    private async Task SetOptionDif()
    {
        DiffuView.ItemsSource = ObservableCollectionList.GetInstance().DiffItems;
    }
    //--------------Таблица автомобильного парфюма----------------------
    private async Task SetOptionParfum()
    {
        CarView.ItemsSource = ObservableCollectionList.GetInstance().ParfumItems;
    }
    #endregion
    //----------------Основа для таблиц--------------------
    public List<string> CheckSelectedSkladexer(Picker skladFrom)
    {
        // The names and their order must match the list in SetSkladFrom, because the picker's
        // index is used directly as a position here. Example: SelectedIndex 2 removes "Мелтсы" and
        // returns the other four names; -1 or 5 and above return null.
        List<string> skladFromList2 = new List<string> { "Автомобильный парфюм", "Контейнерные свечи", "Мелтсы", "Формовые", "Диффузоры" };
        if (skladFrom.SelectedIndex >= 0 && skladFrom.SelectedIndex < 5)
        {
            // Removal is by value, which drops the first equal string; the five names are
            // distinct, so that is the selected one.
            skladFromList2.Remove(skladFromList2[skladFrom.SelectedIndex]);
            for (int i = 0; i < skladFromList2.Count; i++)
            {
                // Writes each remaining name to debug output only; the returned list is not
                // affected.
                Debug.WriteLine($"{skladFromList2[i]
                }");
            }
            return skladFromList2;
        }
        return null;
    }
    //---------------------------------------------
    private async Task SetSkladFrom()
    {
        try
        {
            List<string> skladFromList = new List<string>()
            { "Автомобильный парфюм", "Контейнерные свечи", "Мелтсы", "Формовые", "Диффузоры" };
            // This order defines the indexes that CheckSelectedSkladexer relies on.
            SoSklada.ItemsSource = skladFromList;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка добавления в поле ОТ", $"{ex.Message}", "OK");
        }
    }
    private async Task SetSkladTo()
    {
        try
        {
            // A null result leaves NaSklad with no items rather than throwing.
            List<string> selectedSkladFrom = CheckSelectedSkladexer(SoSklada);
            NaSklad.ItemsSource = selectedSkladFrom;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Устаревшие данные в БД", $"{ex.Message}", "OK");
        }
    }
    //---------------------------------------------

    //-------------------------Счет--------------------------------
    private async void Button_Clicked_2(object sender, EventArgs e)
    {
        // With no token model, no shipment is opened, but the table reload below still runs;
        // GetDataTable then returns empty lists.
        if(validateTokModel.SKLAD_MODE_TOK != null)
        {
            bool rrr = false;

            // A true success from GetOtgPrint blocks the creation of a new shipment, because the
            // check below requires rrr to be false.
            var finDataSquery = await validateTokModel.SKLAD_MODE_TOK.Client.GetFromJsonAsync<PrintModel>("MethodsDB/GetOtgPrint");
            rrr = finDataSquery.success;    

            // When _otgruzedItems is null the count part is always 0, so the test reduces to "no
            // list assigned yet and the server reported no success".
            if (_otgruzedItems == null && ((_otgruzedItems?.Count ?? 0) == 0) && rrr == false)
            {
                try
                {
                    List<KeyValuePair<string, int>> numchec = new List<KeyValuePair<string, int>>();
                    // The list is assigned before the server call and cleared again if AddOtg
                    // fails, so the next click retries.
                    _otgruzedItems = numchec;

                    // Posts an empty JSON object; the PrintModel reply carries the new shipment id
                    // in OtgId.
                    var response = await validateTokModel.SKLAD_MODE_TOK.Client.PostAsJsonAsync("MethodsDB/AddOtg", new { });
                    
                    var finresponse = await response.Content.ReadFromJsonAsync<PrintModel>();
                    _currentOtgruzId = finresponse.OtgId;

                    // A zero or negative id counts as failure. The throw lands in the catch, which
                    // resets the list and leaves before any table reload. A null reply also ends
                    // up in the catch, through the null dereference.
                    if (_currentOtgruzId <= 0)
                        throw new Exception("Не удалось создать отгрузку");
                }
                catch
                {
                    _otgruzedItems = null;
                    return;
                }
            }
        }
        try
        {
            ObservableCollectionList instanceCar = ObservableCollectionList.GetInstance();

            // Each table is replaced by the decimal list from the server, then gets one
            // placeholder row appended as a tuple of a default DTO and an empty decimal list.
            instanceCar.ParfumItems = await GetDataTable("parfum");
            instanceCar.ParfumItems.Add((new ParfumsDto { Name = "Название модели", Ml10 = "0", Ml25 = "0", Ml50 = "0", Ml100 = "0", Ml250 = "0", Ml500 = "0" }, new List<decimal> { }));

            instanceCar.WitchItems = await GetDataTable("contwitch");
            instanceCar.WitchItems.Add((new ContWitchsDto { Id = 0, GosNom = "", Name = "Наименование контейнера", Height = "0", Width = "0" }, new List<decimal> { }));

            instanceCar.ContleItems = await GetDataTable("contles");
            instanceCar.ContleItems.Add((new ContlesDto { Id = 0, Module = "Модуль", GosNom = "", Juninfo = "0" }, new List<decimal> { }));

            instanceCar.MeltItems = await GetDataTable("melt");
            instanceCar.MeltItems.Add((new MeltDto { Id = 0, GosNom = "", Name = "Название", Weight = "0", Juninfo = "0" }, new List<decimal> { }));

            instanceCar.FormItems = await GetDataTable("form");
            instanceCar.FormItems.Add((new FormDto { Name = "Название", Weight = "0" }, new List<decimal> { }));

            instanceCar.DiffItems = await GetDataTable("diff");
            instanceCar.DiffItems.Add((new DiffuDto { Id = 0, Module = "Модуль", Name = "Название", Ml100 = "0", Ml500 = "0", Img = null, Spacing = "0", Ingredients = "ыва ываыв авыавы авыв" }, new List<decimal> { }));

            // The singleton is saved only after all six tables are loaded. GetDataTable handles
            // its own errors and returns an empty list, but any other exception here jumps to the
            // silent catch, so nothing is saved.
            await ObservableCollectionList.saveSkladViev(instanceCar);

            await DisplayAlert("Оповещение для пользователей", "Данные обновлены. Требования в сфере ИБ! \nВо избежании ошибок не забудьте проверить пункт \"ОТГРУЗИТЬ\" и вернуть данные на основной склад, если в этом присутствует потребность", "ОК");
            // The visible table shows the shipment rows (CarItems), not the reloaded perfume
            // table.
            CarView.ItemsSource = instanceCar.CarItems;
            CarView.IsVisible = true;
        }
        catch
        {
            return;
        }
    }
    //-------------------------Добавить товары в отгрузку--------------------------------
    // Заполняем модель данными из выбранной таблицы
    private async void Button_Clicked(object sender, EventArgs e)
    {

        var button = sender as Button;
        string skladName = "";
        int amount = 0;

        // The table is found by going two parents up from the button; that CollectionView's
        // StyleId, such as "CarView", selects the switch case below.
        var collectionView = button.Parent.Parent as CollectionView;   //Фильтрация модели по заготовке CollectionView. (Использовал для определения CarView, ContView...)
        if (collectionView != null)
        {
            var contView = collectionView;
            var name = contView.StyleId;
            skladName = name.ToString(); 
        }
        // Looks at the same grandparent again. If it is a CollectionView, the StyleId two levels
        // above that is parsed as the pack size. A non-numeric StyleId makes int.Parse throw, and
        // this async void handler has no catch.
        var child = button.Parent.Parent;
        if (child != null)
        {
            Debug.WriteLine(string.Format($"NamedElement: {child.GetType()}"));
            if (child as CollectionView != null)
            {

                CollectionView grid = child as CollectionView;
                var name = grid.StyleId;
                var numer = grid.Parent.Parent;
                if(numer != null)
                {
                    var num = numer.StyleId;
                    amount = int.Parse(num);
                }
                skladName = name.ToString();
            }
        }

        List<object> companyList = new List<object>();

        // The row's DTO is the BindingContext of the button's direct parent. Each case casts it
        // with as, so a DTO of the wrong type gives null there.
        var item = (button.Parent as VisualElement).BindingContext;
        switch (skladName)
        {
            case "CarView":
                var res = item as ParfumsDto;
                var newmodel = new CarDto();
                newmodel.Id = res.Id;
                newmodel.Name = res.Name;
                newmodel.Ml10 = res.Ml10;
                newmodel.Ml25 = res.Ml25;
                newmodel.Ml50 = res.Ml50;
                newmodel.Ml100 = res.Ml100;
                newmodel.Ml250 = res.Ml250;
                newmodel.Ml500 = res.Ml500;
                newmodel.Total = res.Total;
                newmodel.Image = res.Image;
                // After the copy, amount picks one size column and sets it to "1". Example: amount
                // 25 sets Ml25 to "1". Any other value, including 0 when no size was read, is
                // written to Total as text, so 0 gives Total "0".
                if(amount == 10)
                    newmodel.Ml10 = "1";
                else if (amount == 25)
                    newmodel.Ml25 = "1";
                else if (amount == 50)
                    newmodel.Ml50 = "1";
                else if (amount == 100)
                    newmodel.Ml100 = "1";
                else if (amount == 250)
                    newmodel.Ml250 = "1";
                else if (amount == 500)
                    newmodel.Ml500 = "1";
                else
                    newmodel.Total = amount.ToString();
                // Id and Name are read by reflection, so the bound item needs public properties
                // with exactly these names. If one is missing, GetProperty returns null and
                // GetValue throws.
                newmodel.CarId = item.GetType().GetProperty("Id").GetValue(item);
                newmodel.NCarId = item.GetType().GetProperty("Name").GetValue(item);               
                companyList.Add(newmodel);
                break;
            case "ContView":
                var resa = item as ContlesDto;
                var newmodela = new ContDto();
                newmodela.Id = resa.Id;
                newmodela.GosNom = resa.GosNom;
                newmodela.Juninfo = resa.Juninfo;
                newmodela.Module = resa.Module;
                // This case has no final else, so an unmatched amount leaves every size column
                // unset and Total untouched.
                if (amount == 10)
                    newmodela.Ml10 = "1";
                else if (amount == 25)
                    newmodela.Ml25 = "1";
                else if (amount == 50)
                    newmodela.Ml50 = "1";
                else if (amount == 100)
                    newmodela.Ml100 = "1";
                else if (amount == 250)
                    newmodela.Ml250 = "1";
                else if (amount == 500)
                    newmodela.Ml500 = "1";
                newmodela.Image = resa.Img;
                newmodela.CarId = item.GetType().GetProperty("Id").GetValue(item);
                // Container and melt rows use GosNom as NCarId; perfume, form and diffuser rows
                // use Name.
                newmodela.NCarId = item.GetType().GetProperty("GosNom").GetValue(item);
                companyList.Add(newmodela);
                break;
            case "MeltsView":
                var ress = item as MeltDto;
                var newmodel1 = new MeltsDto();
                newmodel1.Id = ress.Id;
                newmodel1.Name = ress.Name;
                newmodel1.Weight = ress.Weight;
                newmodel1.Juninfo = ress.Juninfo;
                newmodel1.Image = ress.Img;
                newmodel1.CarId = item.GetType().GetProperty("Id").GetValue(item);
                newmodel1.NCarId = item.GetType().GetProperty("GosNom").GetValue(item);
                companyList.Add(newmodel1);
                break;
            case "FormView":
                var ressa = item as FormDto;
                var newmodel2 = new FormsDto();
                newmodel2.Id = ressa.Id;
                newmodel2.Name = ressa.Name;
                newmodel2.Weight = ressa.Weight;
                newmodel2.CarId = item.GetType().GetProperty("Id").GetValue(item);
                newmodel2.NCarId = item.GetType().GetProperty("Name").GetValue(item);
                companyList.Add(newmodel2);
                break;
            case "DiffuView":
                var resss = item as DiffuDto;
                var newmodel3 = new DifuDto();
                newmodel3.Id = resss.Id;
                newmodel3.Name = resss.Name;
                newmodel3.Module = resss.Module;
                newmodel3.Ml100 = resss.Ml100;
                newmodel3.Ml500 = resss.Ml500;
                newmodel3.Image = resss.Img;
                newmodel3.Spacing = resss.Spacing;
                newmodel3.Ingredients = resss.Ingredients;
                newmodel3.CarId = item.GetType().GetProperty("Id").GetValue(item);
                newmodel3.NCarId = item.GetType().GetProperty("Name").GetValue(item);
                companyList.Add(newmodel3);
                break;
            default:
                break;
        }
        // The task is not awaited; Tests reports its own failures through an alert.
        Tests(companyList);

    }

    /// <summary>
    /// Appends each object to the singleton's CarItems and shows CarView. The as CarDto cast yields
    /// null for any object that is not a CarDto, so rows from the other four tables are added as
    /// null entries.
    /// </summary>
    private async Task Tests(List<object> items)
    {
        try
        {
            ObservableCollection<CarDto> co = ObservableCollectionList.GetInstance().CarItems;
            foreach(var item in items)
            {
                co.Add(item as CarDto);
            }
            CarView.IsVisible = true;
        }
        catch(Exception e)
        {
            await DisplayAlert("Добавление в отгрузку", e.Message, "OK");
        }
    }


    //-------------------------Добавить в списки--------------------------------
    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        try
        {
            // The button text chooses the branch: "Отгрузить" posts with the shipment UID, and any
            // other text goes to UpdateParfum21 without it.
            var obj = sender as Button;
            string c = obj.Text;

            ObservableCollection<CarDto> Items = new ObservableCollection<CarDto>();
            string Otvet = "";
            bool otg = false;

            // allow is later parsed as an int UID. Non-numeric text throws FormatException, which
            // the outer catch shows as a shipment error.
            var finData = await validateTokModel.SKLAD_MODE_TOK.Client.GetFromJsonAsync<OTGCheckModel>("MethodsDB/GetOTG");
            Otvet = finData.allow;

            switch (c)
            {

                case "Отгрузить":
                    Items = ObservableCollectionList.GetInstance().CarItems; 
                    foreach (var item in Items)
                    {
                        // Rows with a null Name are skipped. A null size counts as "0", but other
                        // non-numeric text makes decimal.Parse throw.
                        if (item.Name != null)
                        {
                            var response = await validateTokModel.SKLAD_MODE_TOK.Client.PostAsJsonAsync("MethodsDB/UpdateParfum", new { Name = item.Name, Number = decimal.Parse(item.Ml10 ?? "0"), Number1 = decimal.Parse(item.Ml25 ?? "0"), Number2 = decimal.Parse(item.Ml50 ?? "0"), Number3 = decimal.Parse(item.Ml100 ?? "0"), Number4 = decimal.Parse(item.Ml250 ?? "0"), Number5 = decimal.Parse(item.Ml500 ?? "0"), UID = int.Parse(Otvet) });

                            var chec = await response.Content.ReadFromJsonAsync<ValidateModel>();

                            if (chec.success == false)
                            {
                                await DisplayAlert("Ошибка обновления данных", $"{chec.mess}", "OK");
                                // otg is overwritten for each row, so it reflects only the last
                                // processed row. Example: results ok, fail, ok leave otg true even
                                // though one row failed.
                                otg = false;
                            }
                            else
                                otg = true;
                        }
                    }
                    break;


                default:
                    ObservableCollectionList thisForm = ObservableCollectionList.GetInstance();
                    Items = thisForm.CarItems;
                    foreach (var item in Items)
                    {
                        if (item.Name != null)
                        {
                            var response = await validateTokModel.SKLAD_MODE_TOK.Client.PostAsJsonAsync("MethodsDB/UpdateParfum21", new { Name = item.Name, Number = decimal.Parse(item.Ml10 ?? "0"), Number1 = decimal.Parse(item.Ml25 ?? "0"), Number2 = decimal.Parse(item.Ml50 ?? "0"), Number3 = decimal.Parse(item.Ml100 ?? "0"), Number4 = decimal.Parse(item.Ml250 ?? "0"), Number5 = decimal.Parse(item.Ml500 ?? "0") });

                            var finres = await response.Content.ReadFromJsonAsync<ValidateModel>();

                            if (finres.success == false)
                            {
                                await DisplayAlert("Ошибка обновления данных", $"{finres.mess}", "OK");
                                otg = false;
                            }
                            else
                            {
                                otg = true;
                                // Every successful row clears the shared shipment list and assigns
                                // it to CarView again.
                                thisForm.CarItems.Clear();
                                CarView.ItemsSource = thisForm.CarItems;
                            }
                                
                        }
                    }
                    break;
            }

            // The follow-up calls run only when the last processed row succeeded.
            if (otg == true)
            {
                await DisplayAlert("Успешная отгрузка", $"Данные успешны внесены в базу данных.", "OK");

                try
                {
                    if (validateTokModel.SKLAD_MODE_TOK != null)
                    {
                        // UpdateSum runs only after AddTov succeeds. The alert after them appears
                        // in both cases and shows AddTov's message.
                        var response = await validateTokModel.SKLAD_MODE_TOK.Client.PostAsJsonAsync("MethodsDB/AddTov", new { UID = int.Parse(Otvet) });
                        var finres = await response.Content.ReadFromJsonAsync<ValidateModel>();
                        if (finres.success == false)
                            await DisplayAlert("Добавление записей", $"{finres.mess}", "OK");
                        else
                        {
                            var responsea = await validateTokModel.SKLAD_MODE_TOK.Client.PostAsJsonAsync("MethodsDB/UpdateSum", new { UID = int.Parse(Otvet) });
                            var finesa = await responsea.Content.ReadFromJsonAsync<ValidateModel>();
                            if (finesa.success == false)
                                await DisplayAlert("Проблема при вычислении суммы", $"{finesa.mess}", "OK");
                        }
                        await DisplayAlert("Присоединение к базе", $"Данные успешны внесены в базу данных {finres.mess}.", "OK");
                    }
                }
                catch
                {
                    // An exception here leaves early, which skips the table reload and keeps
                    // CarView visible with its current source.
                    return;
                }

                if (validateTokModel.SKLAD_MODE_TOK != null)
                {
                    ObservableCollectionList instanceCar = ObservableCollectionList.GetInstance();

                    instanceCar.ParfumItems = await GetDataTable("parfum");
                    // Same reload as in Button_Clicked_2, except that this perfume placeholder
                    // also sets Total to "0".
                    instanceCar.ParfumItems.Add((new ParfumsDto { Name = "Название модели", Ml10 = "0", Ml25 = "0", Ml50 = "0", Ml100 = "0", Ml250 = "0", Ml500 = "0", Total = "0"}, new List<decimal> { }));

                    instanceCar.WitchItems = await GetDataTable("contwitch");
                    instanceCar.WitchItems.Add((new ContWitchsDto { Id = 0, GosNom = "", Name = "Наименование контейнера", Height = "0", Width = "0" }, new List<decimal> { }));

                    instanceCar.ContleItems = await GetDataTable("contles");
                    instanceCar.ContleItems.Add((new ContlesDto { Id = 0, Module = "Модуль", GosNom = "", Juninfo = "0" }, new List<decimal> { }));

                    instanceCar.MeltItems = await GetDataTable("melt");
                    instanceCar.MeltItems.Add((new MeltDto { Id = 0, GosNom = "", Name = "Название", Weight = "0", Juninfo = "0"}, new List<decimal> { }));

                    instanceCar.FormItems = await GetDataTable("form");
                    instanceCar.FormItems.Add((new FormDto { Name = "Название", Weight = "0" }, new List<decimal> { }));

                    instanceCar.DiffItems = await GetDataTable("diff");
                    instanceCar.DiffItems.Add((new DiffuDto { Id = 0, Module = "Модуль", Name = "Название", Ml100 = "0", Ml500 = "0", Img = null, Spacing = "0", Ingredients = "ыва ываыв авыавы авыв" }, new List<decimal> { }));

                    await ObservableCollectionList.saveSkladViev(instanceCar);
                }

            }

            // Detaches and hides the shipment table; the CarItems contents stay on the singleton.
            CarView.ItemsSource = null;
            CarView.IsVisible = false;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка отгрузки", $"{ex.Message}", "OK");
        }
    }
    #region Записи в таблицы
    /// <summary>
    /// link becomes the name query value of the TableString route, and the result list of the
    /// ListDecimal reply is returned. With no token model, or on any exception after its alert, the
    /// method returns an empty list, so callers keep going and append their placeholder rows.
    /// </summary>
    private async Task<List<decimal>> GetDataTable(string link)
    {
        try
        {
            if (validateTokModel.SKLAD_MODE_TOK != null)
            {
                var sonnn = await validateTokModel.SKLAD_MODE_TOK.Client.GetFromJsonAsync<ListDecimal>($"MethodsDB/TableString?name={link}");
                return sonnn.result;
            }
            else
            {
                return new List<decimal>();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Ошибка заполнения доступными данными", $"{ex.Message}", "OK");
            return new List<decimal>();
        }
    }
    #endregion

    #region Разметка страницы
    /// <summary>
    /// These fields stay null until InitializeComponent creates the controls, so any method that
    /// touches them must run after it.
    /// </summary>
    private Grid dataProd;
    private Picker SoSklada;
    private Picker NaSklad;
    private Entry SumProd;
    private Button Poschit;
    private DatePicker dProd;
    private Entry RashProd;
    private CollectionView ContView;
    private CollectionView CarView;
    private CollectionView MeltsView;
    private CollectionView FormView;
    private CollectionView DiffuView;

    /// <summary>
    /// Builds the whole layout in code. The product tables start hidden with a DataItems binding,
    /// and every section button shares Button_Clicked. These buttons sit directly in mainLayout,
    /// whose parent is the ScrollView, so no CollectionView is found from them: skladName stays
    /// empty, the default case adds nothing, and Tests just makes CarView visible.
    /// </summary>
    private void InitializeComponent()
    {
        var mainLayout = new StackLayout { Orientation = StackOrientation.Vertical };

        //------------------Данные отгрузки---------------------------
        var shipmentDataButton = new Button { Text = "Данные отгрузки", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        shipmentDataButton.Clicked += Button_Clicked;
        mainLayout.Children.Add(shipmentDataButton);

        dataProd = new Grid { StyleId = "dataProd", Padding = new Thickness(5), IsVisible = false };
        dataProd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        dataProd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        dataProd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dataProd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        dataProd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        SoSklada = new Picker { StyleId = "SoSklada", BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "Со склада:", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(5, 5, 5, 5) };
        SoSklada.SelectedIndexChanged += SkladProd_SelectedIndexChanged;
        dataProd.Add(SoSklada, 0, 0);

        NaSklad = new Picker { StyleId = "NaSklad", BackgroundColor = Colors.White, TextColor = Colors.Black, Title = "На склад:", HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(5, 5, 5, 5) };
        dataProd.Add(NaSklad, 1, 0);

        var sumLayout = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(5, 5, 5, 5) };
        sumLayout.Children.Add(new Label { Text = "Итого: ", TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        SumProd = new Entry { StyleId = "SumProd", BackgroundColor = Colors.White, TextColor = Colors.Black, Placeholder = "Сумма отгрузки", PlaceholderColor = Colors.Gray, Margin = new Thickness(1, 1, 1, 1) };
        sumLayout.Children.Add(SumProd);
        dataProd.Add(sumLayout, 0, 1);

        Poschit = new Button { StyleId = "Poschit", Text = "Посчитать", TextColor = Colors.Black, BackgroundColor = Colors.LightGoldenrodYellow, BorderColor = Colors.Black, Margin = new Thickness(1, 1, 1, 1) };
        Poschit.Clicked += Button_Clicked_2;
        dataProd.Add(Poschit, 0, 2);

        var dateLayout = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(5, 5, 5, 5) };
        dateLayout.Children.Add(new Label { TextColor = Colors.Black, Text = "Дата отгрузки: ", BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        dProd = new DatePicker { StyleId = "dProd", TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) };
        dateLayout.Children.Add(dProd);
        dataProd.Add(dateLayout, 1, 1);

        var expensesLayout = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(5, 5, 5, 5) };
        expensesLayout.Children.Add(new Label { Text = "Расходы: ", TextColor = Colors.Black, BackgroundColor = Colors.White, Margin = new Thickness(1, 1, 1, 1) });
        RashProd = new Entry { StyleId = "RashProd", BackgroundColor = Colors.White, TextColor = Colors.Black, Placeholder = "Расходы", PlaceholderColor = Colors.Gray, HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(1, 1, 1, 1) };
        expensesLayout.Children.Add(RashProd);
        dataProd.Add(expensesLayout, 1, 2);

        mainLayout.Children.Add(dataProd);

        //------------------Контейнерные свечи---------------------------
        var contButton = new Button { Text = "Контейнерные свечи", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        contButton.Clicked += Button_Clicked;
        mainLayout.Children.Add(contButton);

        ContView = new CollectionView { StyleId = "ContView", IsVisible = false };
        ContView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainLayout.Children.Add(ContView);

        //------------------Автомобильный парфюм---------------------------
        var carButton = new Button { Text = "Автомобильный парфюм", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        carButton.Clicked += Button_Clicked;
        mainLayout.Children.Add(carButton);

        CarView = new CollectionView { StyleId = "CarView", IsVisible = false };
        CarView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainLayout.Children.Add(CarView);

        //------------------Мелтсы---------------------------
        var meltsButton = new Button { Text = "Мелтсы", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        meltsButton.Clicked += Button_Clicked;
        mainLayout.Children.Add(meltsButton);

        MeltsView = new CollectionView { StyleId = "MeltsView", IsVisible = false };
        MeltsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainLayout.Children.Add(MeltsView);

        //------------------Формовые свечи---------------------------
        var formButton = new Button { Text = "Формовые свечи", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        formButton.Clicked += Button_Clicked;
        mainLayout.Children.Add(formButton);

        FormView = new CollectionView { StyleId = "FormView", IsVisible = false };
        FormView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainLayout.Children.Add(FormView);

        //------------------Диффузоры---------------------------
        var diffuButton = new Button { Text = "Диффузоры", Margin = new Thickness(3), BackgroundColor = Colors.MistyRose, TextColor = Colors.Black };
        diffuButton.Clicked += Button_Clicked;
        mainLayout.Children.Add(diffuButton);

        DiffuView = new CollectionView { StyleId = "DiffuView", IsVisible = false };
        DiffuView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
        mainLayout.Children.Add(DiffuView);

        //------------------Отгрузка и отмена---------------------------
        var shipButton = new Button { Text = "Отгрузить", TextColor = Colors.Black, Margin = new Thickness(3), BackgroundColor = Colors.CornflowerBlue };
        shipButton.Clicked += Button_Clicked_1;
        mainLayout.Children.Add(shipButton);

        var cancelButton = new Button { Text = "Отмена", TextColor = Colors.Black, Margin = new Thickness(3), BackgroundColor = Colors.OrangeRed };
        cancelButton.Clicked += Button_Clicked_3;
        mainLayout.Children.Add(cancelButton);

        var scrollView = new ScrollView { Content = mainLayout };
        Content = scrollView;
    }
    #endregion
}
