/*
 * Acts as the application's shell: it registers routes for the editor pages, builds the flyout
 * menu in code, and shows or hides menu entries according to the user's access rights and mode.
 * ApplyApplicationAccess maps each FlyoutItem's route and title to a section code through
 * ResolveAccess and sets its visibility. RefreshFlyoutNavigation then rebuilds the menu rows from
 * the visible items, so it has to run after every visibility or current-item change. Site sections
 * are extra FlyoutItems that are never shown as top-level rows; they appear as an expandable group
 * under the Site row. Logging out revokes the session, clears tokens, hides everything except the
 * main page and pushes one sign-in modal.
 */
namespace BrireLor;

public partial class AppShell : Shell
{
    /// <summary>
    /// Set while the sign-in modal is being pushed, so that a second ShowLoggedOutAsync call made
    /// during that await does not push another modal.
    /// </summary>
    private bool _loginModalOpening;
    public AppShell()
    {
        InitializeComponent();
        Routing.RegisterRoute("order-editor", typeof(AddZakazPage));
        Routing.RegisterRoute("manufacturing-order-editor", typeof(ManufacturingOrderPage));
        Routing.RegisterRoute("accounting-operation", typeof(AccountingOperationPage));
        Routing.RegisterRoute("accounting-settlement", typeof(AccountingSettlementPage));
        Routing.RegisterRoute("accounting-settings", typeof(AccountingSettingsPage));
        Routing.RegisterRoute("commission-reconciliation-editor", typeof(CommissionReconciliationPage));
        Routing.RegisterRoute("purchase-settings", typeof(PurchaseSettingsPage));
        Routing.RegisterRoute("work-task-editor", typeof(WorkServiceTaskPage));
        Routing.RegisterRoute("employee-editor", typeof(EmployeePage));
        Routing.RegisterRoute("supply-order-documents", typeof(SupplyOrderDocumentsPage));
        // Runs before ConfigureExpandableFlyout, so its RefreshFlyoutNavigation call does nothing
        // yet because the menu list is still null. The site section items it creates take their
        // initial visibility from SiteFlyout, which has already been filtered at this point.
        ApplyApplicationAccess();
        ConfigureExpandableFlyout();
        // Each navigation rebuilds the menu so the highlighted row follows CurrentItem, including
        // navigation that does not start from a menu tap.
        Navigated += (_, _) => RefreshFlyoutNavigation();
        bool isDarkTheme = Application.Current.RequestedTheme == AppTheme.Dark;

        // Устанавливаем иконки меню в зависимости от темы
        Homeflyout.Icon = isDarkTheme ? "home_icon_dark.png" : "home_icon.png";
        PurchasesFlyout.Icon = isDarkTheme ? "purchases_icon_dark.png" : "purchases_icon.png";
        SkladFlyout.Icon = isDarkTheme ? "warehouse_icon_dark.png" : "warehouse_icon.png";
        SostFlyout.Icon = isDarkTheme ? "composition_icon_dark.png" : "composition_icon.png";
        PriceFlyout.Icon = isDarkTheme ? "price_icon_dark.png" : "price_icon.png";
        SkSvFlyout.Icon = isDarkTheme ? "candle_icon_dark.png" : "candle_icon.png";
        ProdFlyout.Icon = isDarkTheme ? "sales_icon_dark.png" : "sales_icon.png";
        AddProdFlyout.Icon = isDarkTheme ? "addsales_icon_dark.png" : "addsales_icon.png";
        OtgrFlyout.Icon = isDarkTheme ? "shipment_icon_dark.png" : "shipment_icon.png";
        AddOtgrFlyout.Icon = isDarkTheme ? "addshipment_icon_dark.png" : "addshipment_icon.png";
        ZakaziFlyout.Icon = isDarkTheme ? "orders_icon_dark.png" : "orders_icon.png";
        ManufacturingFlyout.Icon = isDarkTheme ? "composition_icon_dark.png" : "composition_icon.png";
        AdminFlyout.Icon = isDarkTheme ? "admin_icon_dark.png" : "admin_icon.png";
        AccountingFlyout.Icon = isDarkTheme ? "accounting_icon_dark.png" : "accounting_icon.png";
        CommissionReconciliationFlyout.Icon = isDarkTheme ? "candle_icon_dark.png" : "candle_icon.png";
        TransportFlyout.Icon = isDarkTheme ? "shipment_icon_dark.png" : "shipment_icon.png";
        // MakeMenuRow reads item.Icon when the rows are built, so the menu is rebuilt once more
        // here to pick up the icons assigned above.
        RefreshFlyoutNavigation();
    }

    public void ApplyApplicationAccess()
    {
        foreach (var item in Items.OfType<FlyoutItem>())
        {
            var route = item.Route ?? string.Empty;
            var title = item.Title ?? string.Empty;
            // Route and title are joined with "|" so that ResolveAccess can match on either part,
            // and "|xyz" matches only a title that begins with xyz.
            var key = (route + "|" + title).ToLowerInvariant();
            // Site section items bypass ResolveAccess: they are visible only when the user can
            // view SI and the stored UserMode is "work".
            if (route.StartsWith("site-section-", StringComparison.OrdinalIgnoreCase))
            {
                item.IsVisible = Models.AppAccess.CanView("SI")
                    && Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            // The main page stays visible for every user.
            if (Contains(key, "mainpage", "главная")) { item.IsVisible = true; continue; }

            // A null section means no rule matched, and the item is hidden.
            var access = ResolveAccess(key);
            if (access.section is null) { item.IsVisible = false; continue; }
            item.IsVisible = access.edit ? Models.AppAccess.CanEdit(access.section) : Models.AppAccess.CanView(access.section);

            // Сайт является отдельным разделом и открывается только в рабочем режиме.
            var useSiteFlyout = access.section == "SI" || Contains(key, "documentregistrypage", "реестр документов");
            // siteShellVisible is true for the Site item or the document registry when the mode is
            // not "work". Example: key "sitemanagement|сайт" with UserMode "home" resolves to SI,
            // and the item is hidden even if CanView("SI") is true.
            var siteShellVisible = useSiteFlyout
                && !Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);
            item.IsVisible = !siteShellVisible && (access.edit ? Models.AppAccess.CanEdit(access.section) : Models.AppAccess.CanView(access.section));
        }
        // After the visibility loop, the menu, the user label, the exit caption and the push and
        // polling services are updated to match the current access.
        RefreshFlyoutNavigation();
        UpdateFlyoutUserName(Preferences.Default.Get("UserName", string.Empty), true);
        UpdateFlyoutExitButton("Выйти из профиля");
        Services.PurchasePushRegistrationService.SetAccess(Models.AppAccess.CanView("PU"));
        Services.PurchasePushRegistrationService.SetOrdersAccess(Models.AppAccess.CanView("OR"));
        Services.DesktopNotificationPollingService.NotifySessionChanged();
    }
    public async Task LogoutAsync()
    {
        // Only the server-side revocation is allowed to fail; the token store is always cleared
        // and the logged-out view is always shown.
        try { await new Services.ApiServices().RevokeCurrentSessionAsync(); }
        catch (Exception) { /* Локальный logout обязателен даже при недоступной сети. */ }
        await Services.AuthTokenStore.ClearAsync();
        await ShowLoggedOutAsync();
    }

    public async Task ShowLoggedOutAsync()
    {
        Services.PurchasePushRegistrationService.ClearAccess();
        Services.DesktopNotificationPollingService.NotifySessionChanged();
        foreach (var item in Items.OfType<FlyoutItem>())
        {
            var key = (item.Route + "|" + item.Title).ToLowerInvariant();
            // Titles of site sections can contain "главная" (for example "Главная и миры"), so
            // they are excluded explicitly; otherwise the main-page match would leave them visible
            // after logout.
            item.IsVisible = !key.Contains("site-section-", StringComparison.OrdinalIgnoreCase)
                && Contains(key, "mainpage", "главная");
        }
        // Collapses the Site group, so that the next user who signs in sees it closed.
        _siteFlyoutExpanded = false;
        RefreshFlyoutNavigation();
        UpdateFlyoutUserName(string.Empty, false);
        UpdateFlyoutExitButton("Авторизоваться");

        // The sign-in modal is not pushed if one is already on the modal stack or a push is still
        // in progress.
        if (_loginModalOpening ||
            Navigation.ModalStack.OfType<autorizationmodle>().Any())
        {
            return;
        }

        _loginModalOpening = true;
        try
        {
            await Navigation.PushModalAsync(new autorizationmodle());
        }
        finally
        {
            _loginModalOpening = false;
        }
    }

    /// <summary>
    /// Rules are checked top to bottom and the first match wins, so the more specific keys come
    /// before the general ones. Example: "addsale|регистрация продажи" matches the add-sale rule
    /// and returns (SA, edit true) before the "продажи" rule would return (SA, false). When edit is
    /// true, visibility requires CanEdit instead of CanView.
    /// </summary>
    private static (string? section, bool edit) ResolveAccess(string key)
    {
        if (Contains(key, "pricesvech", "каталог", "прайс")) return ("PR", false);
        // "|склад" catches any title that starts with "склад", and it is tested before the
        // остатки/skladsvech rule below.
        if (Contains(key, "skladrashodnikov", "склад расходников") || key.Contains("|склад")) return ("MR", false);
        if (Contains(key, "skladsvech", "остатки")) return ("PS", false);
        if (Contains(key, "sostavsvech", "состав")) return ("CP", false);
        if (Contains(key, "addSale", "addsale", "регистрация продажи")) return ("SA", true);
        if (Contains(key, "salespage", "продажи")) return ("SA", false);
        if (Contains(key, "addOtgruzka", "addotgruzka", "добавить отгрузку")) return ("SH", true);
        if (Contains(key, "otgruzkipage", "отгрузки")) return ("SH", false);
        if (Contains(key, "addZakaz", "addzakaz", "создание заказа")) return ("OR", true);
        if (Contains(key, "zakazipage", "заказы")) return ("OR", false);
        if (Contains(key, "addsсlad", "addsklad", "создание договора")) return ("CT", true);
        if (Contains(key, "contractspage", "договоры")) return ("CT", false);
        if (Contains(key, "manufacturing", "контрактное производство")) return ("MF", false);
        if (Contains(key, "workservicetask", "задания")) return ("WT", false);
        if (Contains(key, "commissionreconciliation", "сверка остатков")) return ("CR", false);
        if (Contains(key, "accounting", "бухгалтерия")) return ("AC", false);
        if (Contains(key, "purchases", "закупки")) return ("PU", false);
        if (Contains(key, "employees", "сотрудники")) return ("EM", false);
        if (Contains(key, "site-section-")) return ("SI", false);
        if (Contains(key, "siteb2bleads", "b2b-заявки")) return ("SI", false);
        if (Contains(key, "sitemanagement", "|сайт")) return ("SI", false);
        if (Contains(key, "transportcompanies", "транспортные компании")) return ("OR", false);
        if (Contains(key, "documentregistrypage", "реестр документов")) return ("AD", false);
        if (Contains(key, "administrirovanie", "администрирование")) return ("AD", false);
        return (null, false);
    }
    /// <summary>
    /// Returns true when source contains any of the values, compared ordinally and ignoring case;
    /// with no values it returns false.
    /// </summary>
    private static bool Contains(string source, params string[] values)
        => values.Any(value => source.Contains(value, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Holds the menu rows. It stays null until ConfigureExpandableFlyout runs, and until then
    /// RefreshFlyoutNavigation does nothing.
    /// </summary>
    private VerticalStackLayout? _flyoutNavigationList;
    /// <summary>
    /// Whether the section rows are listed under the Site row. Only ToggleSiteFlyout and logout
    /// change it.
    /// </summary>
    private bool _siteFlyoutExpanded;
    /// <summary>
    /// The order here sets both the order of the section rows and the order in which the items are
    /// added. The second value is the id used in the "site-section-", "tab-" and "page-" routes and
    /// as the dictionary key.
    /// </summary>
    private static readonly (string title, string section)[] SiteSections =
    {
        ("Журнал", "articles"),
        ("Подбор ароматов", "scent"),
        ("Главная и миры", "content"),
        ("Доставка", "cdek"),
        ("Транспортные коробки", "boxes"),
        ("Отзывы", "reviews"),
        ("Промокоды и акции", "promotions"),
        ("Рассылки", "mailings"),
        ("Сопутствующие товары", "relations"),
        ("Подарочные подборки", "giftsets"),
        ("Аналитика", "analytics")
    };
    /// <summary>
    /// Maps a section id to its FlyoutItem. It is used to leave these items out of the top-level
    /// rows and to find the item to open.
    /// </summary>
    private readonly Dictionary<string, FlyoutItem> _siteSectionPages = new(StringComparer.Ordinal);

    private void ConfigureExpandableFlyout()
    {
        ConfigureSiteShellPages();
        _flyoutNavigationList = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(8, 7) };
        FlyoutContent = new ScrollView
        {
            Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            BackgroundColor = Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#1C1C1E") : Colors.White,
            Content = _flyoutNavigationList
        };
        RefreshFlyoutNavigation();
    }

    private void ConfigureSiteShellPages()
    {
        // The guard makes repeated calls add no duplicate items; without it, Dictionary.Add would
        // throw on a repeated key.
        if (_siteSectionPages.Count > 0)
        {
            return;
        }
        foreach (var (title, section) in SiteSections)
        {
            var flyout = new FlyoutItem
            {
                Title = title,
                Route = "site-section-" + section,
                IsVisible = SiteFlyout.IsVisible
            };
            var tab = new Tab { Route = "tab-" + section };
            tab.Items.Add(new ShellContent
            {
                Title = title,
                Route = "page-" + section,
                ContentTemplate = new DataTemplate(() => CreateSectionPage(section))
            });
            flyout.Items.Add(tab);
            Items.Add(flyout);
            _siteSectionPages.Add(section, flyout);
        }
    }

    /// <summary>
    /// An unknown id falls back to the articles page.
    /// </summary>
    private static Page CreateSectionPage(string section) => section switch
    {
        "articles" => new SiteArticlesPage(),
        "scent" => new SiteScentEditorPage(),
        "content" => new SiteContentEditorPage(),
        "cdek" => new SiteDeliverySettingsPage(),
        "boxes" => new TransportBoxesPage(),
        "reviews" => new SiteReviewsModerationPage(),
        "promotions" => new SitePromotionsEditorPage(),
        "mailings" => new SiteMailingsEditorPage(),
        "relations" => new SiteRelatedProductsPage(),
        "giftsets" => new SiteGiftSetsEditorPage(),
        "analytics" => new SiteAnalyticsDashboardPage(),
        _ => new SiteArticlesPage()
    };

    private void RefreshFlyoutNavigation()
    {
        if (_flyoutNavigationList is null) return;
        // The whole menu is rebuilt on every call rather than updated in place, so selection,
        // expansion and visibility changes all go through this method.
        _flyoutNavigationList.Children.Clear();
        foreach (var item in Items.OfType<FlyoutItem>())
        {
            if (_siteSectionPages.Values.Contains(item)) continue;
            // An item is listed only if it is visible and also flagged as visible in the Shell
            // flyout.
            if (!item.IsVisible || !GetFlyoutItemIsVisible(item)) continue;
            if (item == SiteFlyout)
            {
                // The Site row is highlighted when Site itself or any of its sections is current.
                // Tapping it toggles the group instead of navigating.
                _flyoutNavigationList.Children.Add(MakeMenuRow("Сайт", item.Icon, CurrentItem == item || _siteSectionPages.Values.Contains(CurrentItem), 0,
                    _siteFlyoutExpanded ? "▾" : "▸", ToggleSiteFlyout));
                if (_siteFlyoutExpanded)
                {
                    foreach (var section in SiteSections)
                    {
                        var id = section.section;
                        _flyoutNavigationList.Children.Add(MakeMenuRow(section.title, null,
                            _siteSectionPages.TryGetValue(id, out var target) && CurrentItem == target, 1, null,
                            () => OpenSiteSection(id)));
                    }
                }
            }
            else
            {
                var target = item;
                _flyoutNavigationList.Children.Add(MakeMenuRow(item.Title ?? string.Empty, item.Icon, CurrentItem == item, 0, null,
                    () =>
                    {
                        CurrentItem = target;
                        FlyoutIsPresented = false;
                        // Rebuilding after changing CurrentItem moves the highlight to the tapped
                        // row.
                        RefreshFlyoutNavigation();
                    }));
            }
        }
    }

    /// <summary>
    /// depth 0 gives a top-level row (height 45, left padding 12, font 14); depth 1 gives an
    /// indented child row (height 39, left padding 35, font 13). The columns are a 22-wide icon
    /// slot, the caption, and an auto-width slot for the suffix arrow.
    /// </summary>
    private static View MakeMenuRow(string title, ImageSource? icon, bool selected, int depth, string? suffix, Action onTapped)
    {
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var caption = new Label
        {
            Text = title,
            FontSize = depth == 0 ? 14 : 13,
            FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None,
            TextColor = Color.FromArgb(dark ? "#F4F4F4" : "#232323"),
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        var grid = new Grid
        {
            HeightRequest = depth == 0 ? 45 : 39,
            Padding = new Thickness(depth == 0 ? 12 : 35, 0, 13, 0),
            ColumnSpacing = 10,
            ColumnDefinitions = { new ColumnDefinition { Width = 22 }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } }
        };
        if (icon is not null) grid.Children.Add(new Image { Source = icon, WidthRequest = 21, HeightRequest = 21, VerticalOptions = LayoutOptions.Center });
        else if (depth > 0) grid.Children.Add(new Label { Text = "•", FontSize = 15, TextColor = Color.FromArgb(dark ? "#94B9F2" : "#4A90E2"), VerticalTextAlignment = TextAlignment.Center });
        Grid.SetColumn(caption, 1);
        grid.Children.Add(caption);
        if (!string.IsNullOrEmpty(suffix))
        {
            var marker = new Label { Text = suffix, FontSize = 18, TextColor = Color.FromArgb(dark ? "#D9E9FF" : "#4A90E2"), VerticalTextAlignment = TextAlignment.Center };
            Grid.SetColumn(marker, 2);
            grid.Children.Add(marker);
        }
        var border = new Border
        {
            Padding = 0,
            Margin = new Thickness(2, 1),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 },
            BackgroundColor = selected ? Color.FromArgb(dark ? "#27476C" : "#E6F1FD") : Colors.Transparent,
            Content = grid
        };
        // The tap recognizer sits on the Border, so the whole row, including its padding, responds
        // to taps.
        var gesture = new TapGestureRecognizer();
        gesture.Tapped += (_, _) => onTapped();
        border.GestureRecognizers.Add(gesture);
        return border;
    }

    private void ToggleSiteFlyout()
    {
        // Ignored when the Site item is hidden or the user cannot view SI, so the group cannot be
        // expanded without access.
        if (!SiteFlyout.IsVisible || !Models.AppAccess.CanView("SI")) return;
        _siteFlyoutExpanded = !_siteFlyoutExpanded;
        RefreshFlyoutNavigation();
        // Keeps the flyout open so the newly listed section rows stay in view.
        FlyoutIsPresented = true;
    }

    private void OpenSiteSection(string section)
    {
        // Access, work mode, item existence and item visibility are all checked again at tap time,
        // because they may have changed since the row was built.
        if (!SiteFlyout.IsVisible || !Models.AppAccess.CanView("SI")
            || !Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase)
            || !_siteSectionPages.TryGetValue(section, out var page)
            || !page.IsVisible)
        {
            return;
        }

        CurrentItem = page;
        FlyoutIsPresented = false;
        RefreshFlyoutNavigation();
    }


    private void Button_Clicked(object sender, EventArgs e)
    {
        // The returned task is not awaited.
        Navigation.PushAsync(new LKPage());
    }

    /// <summary>
    /// async void is used because this is an event handler; the logout sequence runs after the
    /// handler has returned.
    /// </summary>
    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        await LogoutAsync();
    }
    /// <summary>
    /// After access is applied this is called with the stored user name and true; after logout it
    /// is called with an empty string and false.
    /// </summary>
    public void UpdateFlyoutUserName(string userName, bool visi)
    {
        LK.Text = userName;
        LK.IsVisible = visi;
    }
    /// <summary>
    /// The same button shows the logout caption when a user is signed in and the sign-in caption
    /// after logout, while its click handler always calls LogoutAsync.
    /// </summary>
    public void UpdateFlyoutExitButton(string textofbutton)
    {
        exitButton.Text = textofbutton;
    }
}
