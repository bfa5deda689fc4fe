/*
 * Shows a sales and traffic analytics dashboard for a period picked from 7, 30, 90 or 365 days.
 * ActivateAsync checks the user mode and access rights, then calls LoadAsync. LoadAsync reads one
 * JSON report from ApiServices and fills the headline labels, the funnel progress bars and five
 * row lists that PopulateRows builds in code. _busy drops any load that starts while another is
 * running. _activated decides whether a period change triggers a reload.
 */
using System.Globalization;
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class SiteAnalyticsDashboardPage:ContentPage
{
    private static readonly CultureInfo Ru=CultureInfo.GetCultureInfo("ru-RU");
    private readonly ApiServices _api=new();
    /// <summary>
    /// Parallel to the picker items set in the constructor: index i of the picker maps to
    /// _periods[i] days.
    /// </summary>
    private readonly int[] _periods={7,30,90,365};
    private bool _busy;
    private bool _activated;

    public SiteAnalyticsDashboardPage()
    {
        InitializeComponent();
        PeriodPicker.ItemsSource=new[]{"7 дней","30 дней","90 дней","365 дней"};
        // Index 1 selects 30 days. _activated is still false at this point, so PeriodChanged loads
        // nothing even if this assignment raises it.
        PeriodPicker.SelectedIndex=1;
        // Other platforms keep the Shell default for the navigation bar.
        if(DeviceInfo.Platform==DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this,true);
        else if(DeviceInfo.Platform==DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this,false);
        // Only controls that exist when the page is built get the press animation.
        WireButtonFeedback(Content);
    }

    /// <summary>
    /// Walks the view tree recursively. It goes into Border, ScrollView and ContentView content
    /// when that content is non-null, and into every child of a Layout. Other view types are
    /// skipped.
    /// </summary>
    private static void WireButtonFeedback(IView? view)
    {
        if(view is Button button)
        {
            button.Pressed+=(_,_)=>
            {
                // The shrink is skipped for disabled buttons, but Released always scales back to
                // 1, so a button never stays shrunk.
                if(button.IsEnabled)
                    button.ScaleTo(.965,85,Easing.CubicOut);
            };
            button.Released+=(_,_)=>button.ScaleTo(1,115,Easing.CubicOut);
            return;
        }
        if(view is Border{Content:{} borderContent})
        {
            WireButtonFeedback(borderContent);
            return;
        }
        if(view is ScrollView{Content:{} scrollContent})
        {
            WireButtonFeedback(scrollContent);
            return;
        }
        if(view is ContentView{Content:{} contentContent})
        {
            WireButtonFeedback(contentContent);
            return;
        }
        if(view is Layout layout)
            foreach(var child in layout.Children)
                WireButtonFeedback(child);
    }

    /// <summary>
    /// Runs on every appearance, so each return to the page rechecks access and reloads the data.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ActivateAsync();
    }

    private async void HeaderRefresh_Clicked(object? sender,EventArgs e) => await LoadAsync();

    public async Task ActivateAsync()
    {
        // A missing "UserMode" preference reads as an empty string and fails the check.
        if(!Preferences.Default.Get("UserMode",string.Empty).Equals("work",StringComparison.OrdinalIgnoreCase)
           ||!AppAccess.CanView("SI"))
        {
            _activated=false;
            // Labels that an earlier load filled are not cleared, so older figures stay visible
            // under this notice.
            Notice.Text="Недостаточно прав для просмотра аналитики.";
            return;
        }
        _activated=true;
        await LoadAsync();
    }

    /// <summary>
    /// Returns 0 when the key is missing, is not a number, or does not fit in Int64; a fractional
    /// value such as 12.5 gives 0.
    /// </summary>
    private static long N(JsonElement x,string key)=>x.TryGetProperty(key,out var y)&&y.ValueKind==JsonValueKind.Number&&y.TryGetInt64(out var z)?z:0;
    private static decimal D(JsonElement x,string key)=>x.TryGetProperty(key,out var y)&&y.ValueKind==JsonValueKind.Number&&y.TryGetDecimal(out var z)?z:0;
    private static string T(JsonElement x,string key)=>x.TryGetProperty(key,out var y)&&y.ValueKind==JsonValueKind.String?y.GetString()??"":"";
    /// <summary>
    /// "N0" rounds to whole rubles with ru-RU digit grouping, so 1234567 becomes "1 234 567 ₽".
    /// </summary>
    private static string Rub(decimal v)=>v.ToString("N0",Ru)+" ₽";
    private static string Count(long v)=>v.ToString("N0",Ru);
    /// <summary>
    /// Funnel ratio against sessions: 150 views of 600 sessions gives 0.25. Zero sessions gives 0,
    /// and values above the total are capped at 1.
    /// </summary>
    private static double Share(long value,long total)=>total>0?Math.Clamp(value/(double)total,0,1):0;

    private static void PopulateRows(VerticalStackLayout parent,IEnumerable<(string Name,string Value)> values,string empty="Данных за выбранный период нет")
    {
        // Clears the old rows first, so each load replaces the list rather than adding to it.
        parent.Children.Clear();
        var any=false;
        foreach(var (name,value) in values)
        {
            any=true;
            var row=new Grid
            {
                ColumnDefinitions={new ColumnDefinition{Width=GridLength.Star},new ColumnDefinition{Width=GridLength.Auto}},
                ColumnSpacing=10,
                Padding=new Thickness(3,7),
                BackgroundColor=Color.FromArgb("#08D6B7A0")
            };
            row.Children.Add(new Label
            {
                Text=name,
                TextColor=Color.FromArgb("#3D302B"),
                FontSize=12,
                LineBreakMode=LineBreakMode.WordWrap,
                VerticalTextAlignment=TextAlignment.Center
            });
            var valueLabel=new Label
            {
                Text=value,
                TextColor=Color.FromArgb("#52675B"),
                FontSize=12,
                FontAttributes=FontAttributes.Bold,
                HorizontalTextAlignment=TextAlignment.End,
                VerticalTextAlignment=TextAlignment.Center
            };
            Grid.SetColumn(valueLabel,1);
            row.Children.Add(valueLabel);
            parent.Children.Add(row);
        }
        // An empty sequence produces one label with the empty text instead of rows.
        if(!any)
            parent.Children.Add(new Label{Text=empty,TextColor=Color.FromArgb("#786D64"),FontSize=12});
    }

    private async Task LoadAsync()
    {
        // A call made during a running load returns at once; it is not queued.
        if(_busy)
            return;
        _busy=true;
        try
        {
            // The clamp maps a SelectedIndex of -1 to index 0, which is 7 days.
            var days=_periods[Math.Clamp(PeriodPicker.SelectedIndex,0,_periods.Length-1)];
            var root=await _api.GrowthReadAsync($"site-growth-admin/analytics?days={days}");
            // GetProperty and EnumerateArray throw when a key is missing or is not an array. The
            // catch then shows the error, and any fields already set in this pass stay updated.
            var o=root.GetProperty("overview");
            var sessions=N(o,"sessions");
            var paidOrders=N(o,"paidOrders");
            var views=N(o,"sessionsWithProductViews");
            var carts=N(o,"sessionsWithCart");
            var checkouts=N(o,"sessionsWithCheckout");
            var orders=N(o,"sessionsWithOrders");
            // The money totals go through N, so a fractional amount in the JSON reads as 0; only
            // the average uses D.
            PaidRubValue.Text=Rub(N(o,"paidRub"));
            NetRubValue.Text=Rub(N(o,"netReceivedRub"));
            RefundRubValue.Text=Rub(N(o,"refundedRub"));
            AverageRubValue.Text=Rub(D(o,"avgPaidOrderRub"));
            PaidOrdersHint.Text="Оплат за период: "+Count(paidOrders)+(N(o,"undatedPaidRub")>0?" · старые без даты: "+Rub(N(o,"undatedPaidRub")):"");
            CancelledOrdersHint.Text="Отменено: "+Count(N(o,"cancelledOrders"));
            DiscountsHint.Text="Скидки: "+Rub(N(o,"discountRub"))+"; баллы: "+Count(N(o,"bonusRub"));
            // "N1" with ru-RU gives one decimal with a comma, so 3.456 becomes "3,5%".
            ConversionValue.Text=D(o,"sessionToOrderPercent").ToString("N1",Ru)+"%";
            SessionsValue.Text=Count(sessions);
            ViewsValue.Text=Count(views);
            CartsValue.Text=Count(carts);
            CheckoutsValue.Text=Count(checkouts);
            OrdersValue.Text=Count(orders);
            ViewsProgress.ScaleX=Share(views,sessions);
            CartsProgress.ScaleX=Share(carts,sessions);
            CheckoutsProgress.ScaleX=Share(checkouts,sessions);
            OrdersProgress.ScaleX=Share(orders,sessions);
            AttributionHint.Text=$"Выручка с атрибуцией: {Rub(N(o,"trackedPaidRub"))} · без атрибуции: {Rub(N(o,"unattributedPaidRub"))}. Повторных клиентов: {Count(N(o,"returningCustomers"))}.";
            PopulateRows(AttributedRows,root.GetProperty("attributedSources").EnumerateArray().Take(8)
                .Select(x=>(T(x,"source")+" · "+T(x,"medium"),Count(N(x,"paidOrders"))+" заказов · "+Rub(N(x,"paidRub")))),"Данных за выбранный период нет");
            PopulateRows(SourceRows,root.GetProperty("sources").EnumerateArray().Take(8)
                .Select(x=>(T(x,"source")+" · "+T(x,"medium"),Count(N(x,"sessions"))+" сессий")),"Данных за выбранный период нет");
            PopulateRows(CampaignRows,root.GetProperty("attributedCampaigns").EnumerateArray().Take(8)
                .Select(x=>(T(x,"campaign")??"",Count(N(x,"paidOrders"))+" заказов · "+Rub(N(x,"paidRub")))),
                "Нет оплаченных заказов, привязанных к UTM-кампаниям");
            PopulateRows(ProductRows,root.GetProperty("products").EnumerateArray().Take(10)
                .Select(x=>(T(x,"name"),Count(N(x,"units"))+" шт. · "+Rub(N(x,"grossBeforeOrderDiscountRub")))),"Данных за выбранный период нет");
            // Keeps the last 12 entries of the array and reverses them, so the array's final day
            // is listed first.
            PopulateRows(DailyRows,root.GetProperty("daily").EnumerateArray().TakeLast(12).Reverse()
                .Select(x=>(T(x,"day"),Count(N(x,"orders"))+" заказов · "+Rub(N(x,"paidRub")))),"Данных за выбранный период нет");
            // The timestamp uses the device's local time.
            Notice.Text=$"Обновлено {DateTime.Now:dd.MM.yyyy HH:mm}";
        }
        catch(Exception x)
        {
            Notice.Text="Не удалось обновить аналитику: "+x.Message;
        }
        finally
        {
            // Clearing the flag in finally lets later refreshes run after a failed load.
            _busy=false;
        }
    }

    /// <summary>
    /// Like HeaderRefresh_Clicked, this loads whether or not _activated is set.
    /// </summary>
    private async void RefreshClicked(object sender,EventArgs e)=>await LoadAsync();

    private async void PeriodChanged(object sender,EventArgs e)
    {
        // While inactive, or while the picker has no selection, a period change is ignored until
        // the next activation.
        if(_activated&&PeriodPicker.SelectedIndex>=0)
            await LoadAsync();
    }
}
