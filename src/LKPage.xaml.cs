/*
 * Shows the signed-in user's own account and lets them edit contacts, change their password and
 * end sessions. On first appearance the page fetches the account through ApiServices, keeps it in
 * _account and fills the labels and lists from it. Every server call is guarded by the shared
 * _busy flag, which is changed only through SetBusy. SetBusy also re-derives which buttons are
 * enabled from the cached account. After a password change or a session revocation the account is
 * fetched again, and only the session list and its count are redrawn. Page width changes switch
 * three grids between a side-by-side layout and a stacked one.
 */
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class LKPage : ContentPage
{
    /// <summary>
    /// The page owns this client, and every server call below goes through it.
    /// </summary>
    private readonly ApiServices _api = new();
    /// <summary>
    /// Null until the first successful fetch; SetBusy and SaveContacts_Clicked read it to decide
    /// whether contact editing and bulk revocation are allowed.
    /// </summary>
    private MyAccountModel? _account;
    /// <summary>
    /// Set only after a successful fetch, so a failed first load is retried the next time the page
    /// appears.
    /// </summary>
    private bool _loaded;
    private bool _busy;
    /// <summary>
    /// Starts false, so a first wide measurement returns early and leaves the grids as the markup
    /// declares them.
    /// </summary>
    private bool _narrow;

    public LKPage()
    {
        InitializeComponent();
        // The navigation bar is shown on Android and hidden on Windows; other platforms keep
        // whatever Shell default applies.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }

    /// <summary>
    /// The method must be async void to override OnAppearing; LoadAsync catches its own exceptions,
    /// so none escape here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_loaded)
        {
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        // A load requested while another action runs is dropped, not queued; _loaded stays false,
        // so the next appearance tries again.
        if (_busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // If this throws, no field or label is touched and only the alert is shown.
            var account = await _api.GetMyAccountAsync();
            _account = account;
            _loaded = true;

            FullNameLabel.Text = account.DisplayName;
            InitialsLabel.Text = Initials(account.DisplayName);
            // Only the non-blank parts are joined, so Position "Engineer" with a null Department
            // gives just "Engineer", and two blanks give an empty label.
            PositionLabel.Text = string.Join(
                " · ",
                new[] { account.Position, account.Department }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            // Known status codes get fixed text. Any other status is shown raw only when an
            // employee number exists; without one, the account is reported as having no linked
            // personnel card.
            StatusLabel.Text = account.Status switch
            {
                "active" => "Статус: работает",
                "vacation" => "Статус: в отпуске",
                "sick_leave" => "Статус: на больничном",
                "dismissed" => "Статус: уволен",
                _ when account.EmployeeNumber is not null => "Статус: " + account.Status,
                _ => "Кадровая карточка не привязана",
            };

            AccessCountLabel.Text = account.AllowedSections.Count.ToString();
            SessionCountLabel.Text = account.Sessions.Count.ToString();
            ModeLabel.Text = account.Mode == "test" ? "Тест" : "Работа";

            LoginLabel.Text = "Логин: " + account.Login;
            EmployeeNumberLabel.Text = "Табельный номер: " + (account.EmployeeNumber ?? "не указан");
            WorkInfoLabel.Text = account.HireDate is { } hireDate
                ? "Дата приёма: " + hireDate.ToString("dd.MM.yyyy")
                : "Дата приёма не указана";
            PhoneEntry.Text = account.Phone;
            EmailEntry.Text = account.Email;
            // SaveContactsButton is enabled here, but the finally block's SetBusy(false)
            // recomputes it from _account with the same rule.
            PhoneEntry.IsEnabled = account.CanEditContacts;
            EmailEntry.IsEnabled = account.CanEditContacts;
            SaveContactsButton.IsEnabled = account.CanEditContacts;
            ContactHintLabel.Text = account.CanEditContacts
                ? "Изменения отправляются на сервер только после нажатия «Сохранить контакты»."
                : "Редактирование недоступно: к аккаунту не привязана рабочая карточка сотрудника.";

            RenderAllowedSections(account.AllowedSections);
            RenderSessions(account.Sessions);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Личный кабинет", ex.Message, "ОК");
        }
        finally
        {
            // This runs after _account is assigned, so buttons are enabled from fresh data; after
            // a failed first load _account is null and both save and revoke-others stay disabled.
            SetBusy(false);
        }
    }

    private void RenderAllowedSections(IEnumerable<string> sections)
    {
        AllowedSectionsList.Children.Clear();
        // The sequence is materialised once so that the count check and the loop do not enumerate
        // it twice.
        var list = sections.ToList();
        if (list.Count == 0)
        {
            AllowedSectionsList.Children.Add(SmallText("Доступные разделы не назначены."));
            return;
        }

        foreach (var section in list)
        {
            AllowedSectionsList.Children.Add(SmallText("•  " + section));
        }
    }

    private void RenderSessions(IEnumerable<MyAccountSessionModel> sessions)
    {
        SessionsList.Children.Clear();
        var list = sessions.ToList();
        // Bulk revocation only makes sense when at least one session is not the current one;
        // SetBusy applies the same rule.
        RevokeOthersButton.IsEnabled = list.Any(x => !x.IsCurrent);
        if (list.Count == 0)
        {
            SessionsList.Children.Add(SmallText("Активные сеансы не найдены."));
            return;
        }

        foreach (var session in list)
        {
            // The first column stretches for the session details, and the second column sizes to
            // the revoke button.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                ColumnSpacing = 6,
            };
            var info = new VerticalStackLayout { Spacing = 3, HorizontalOptions = LayoutOptions.Fill };
            info.Children.Add(new Label
            {
                Text = session.IsCurrent ? "Текущее устройство" : "Другой сеанс",
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#292D2A"),
                FontSize = 14,
            });
            // Timestamps are converted to local time and shown as day.month.year hours:minutes.
            info.Children.Add(SmallText("Вход: " + session.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            if (session.LastUsedAt is not null)
            {
                info.Children.Add(SmallText("Активность: " + session.LastUsedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")));
            }

            grid.Children.Add(info);
            if (!session.IsCurrent)
            {
                var revokeButton = new Button
                {
                    Text = "Завершить",
                    CornerRadius = 11,
                    BackgroundColor = Color.FromArgb("#F0E2E0"),
                    TextColor = Colors.Black,
                    FontSize = 12,
                    Padding = new Thickness(10, 6),
                };
                // Each button captures its own session's Id, so pressing it revokes only that
                // session.
                revokeButton.Clicked += async (sender, args) => await RevokeSessionAsync(session.Id);
                Grid.SetColumn(revokeButton, 1);
                grid.Children.Add(revokeButton);
            }

            SessionsList.Children.Add(new Border
            {
                BackgroundColor = Color.FromArgb("#FFFDFB"),
                Stroke = new SolidColorBrush(Color.FromArgb("#E9DED7")),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                Padding = new Thickness(10),
                Content = grid,
            });
        }
    }

    private static Label SmallText(string value) => new()
    {
        Text = value,
        FontSize = 12,
        TextColor = Color.FromArgb("#69615D"),
        LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>
    /// The `!= true` test rejects both a null account and one that cannot edit contacts.
    /// </summary>
    private async void SaveContacts_Clicked(object? sender, EventArgs e)
    {
        if (_account?.CanEditContacts != true || _busy)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The entry texts are sent as they are, possibly null, with no local validation.
            await _api.UpdateMyContactsAsync(PhoneEntry.Text, EmailEntry.Text);
            await DisplayAlertAsync("Личные данные", "Контакты сохранены.", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось сохранить", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void ChangePassword_Clicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Null counts as empty, so two empty fields pass this check and the server decides whether
        // they are valid.
        if ((NewPasswordEntry.Text ?? "") != (ConfirmPasswordEntry.Text ?? ""))
        {
            await DisplayAlertAsync("Безопасность", "Новые пароли не совпадают.", "ОК");
            return;
        }

        SetBusy(true);
        try
        {
            await _api.ChangeMyPasswordAsync(
                CurrentPasswordEntry.Text ?? "",
                NewPasswordEntry.Text ?? "",
                ConfirmPasswordEntry.Text ?? "");
            // All three password fields are cleared only after the server has accepted the change.
            CurrentPasswordEntry.Text = NewPasswordEntry.Text = ConfirmPasswordEntry.Text = string.Empty;
            await DisplayAlertAsync("Безопасность", "Пароль изменён. Другие сеансы больше не смогут обновлять токены.", "ОК");
            // The account is fetched again so that the session list reflects what the server did
            // to other sessions.
            _account = await _api.GetMyAccountAsync();
            RenderSessions(_account.Sessions);
            SessionCountLabel.Text = _account.Sessions.Count.ToString();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось изменить пароль", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RevokeSessionAsync(Guid id)
    {
        if (_busy)
        {
            return;
        }

        // The user must confirm in this dialog before the page becomes busy.
        if (!await DisplayAlertAsync(
            "Завершить сеанс?",
            "На другом устройстве понадобится повторный вход после истечения действующего токена.",
            "Завершить",
            "Отмена"))
        {
            return;
        }

        SetBusy(true);
        try
        {
            await _api.RevokeMySessionAsync(id);
            // The list is reloaded from the server rather than by removing the entry locally.
            _account = await _api.GetMyAccountAsync();
            RenderSessions(_account.Sessions);
            SessionCountLabel.Text = _account.Sessions.Count.ToString();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось завершить сеанс", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RevokeOtherSessions_Clicked(object? sender, EventArgs e)
    {
        if (_busy)
        {
            return;
        }

        if (!await DisplayAlertAsync(
            "Завершить другие сеансы?",
            "Все другие устройства должны будут войти повторно после истечения токена доступа.",
            "Завершить",
            "Отмена"))
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The account is fetched again afterwards so that only the sessions the server kept
            // are shown.
            await _api.RevokeOtherMySessionsAsync();
            _account = await _api.GetMyAccountAsync();
            RenderSessions(_account.Sessions);
            SessionCountLabel.Text = _account.Sessions.Count.ToString();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool value)
    {
        _busy = value;
        LoadingIndicator.IsVisible = value;
        LoadingIndicator.IsRunning = value;
        // The button is enabled only when the page is idle and the loaded account allows editing;
        // a null account counts as not allowed.
        SaveContactsButton.IsEnabled = !value && _account?.CanEditContacts == true;
        ChangePasswordButton.IsEnabled = !value;
        // A null account or one with only the current session leaves the button disabled.
        RevokeOthersButton.IsEnabled = !value && _account?.Sessions.Any(x => !x.IsCurrent) == true;
    }

    /// <summary>
    /// The initials are the first letters of the first two space-separated words, upper-cased:
    /// "ivan petrov sergeevich" gives "IP" and "anna" gives "A".
    /// </summary>
    private static string Initials(string fullName)
    {
        var parts = (fullName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            // A null, empty or all-space name falls back to this fixed text.
            return "CD";
        }

        return string.Concat(parts.Take(2).Select(x => char.ToUpperInvariant(x[0])));
    }
    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // A width of zero or less, as reported before layout, counts as wide; the narrow layout
        // applies only strictly below 790.
        var narrow = Width > 0 && Width < 790;

        // The grids are rebuilt only when the mode flips, not on every resize.
        if (_narrow == narrow)
        {
            return;
        }

        _narrow = narrow;

        SetColumns(StatsGrid, narrow, AccessStat, SessionsStat, ModeStat);
        SetColumns(MainArea, narrow, ContactCard, WorkCard);
        SetColumns(SecurityArea, narrow, PasswordCard, SessionsCard);
    }

    /// <summary>
    /// Narrow gives one star column and one auto row per card, with card i in row i. Wide gives one
    /// star column per card and a single auto row, with card i in column i. Clearing both
    /// definition lists first stops repeated switches from piling up rows or columns.
    /// </summary>
    private static void SetColumns(
        Grid grid,
        bool singleColumn,
        params View[] cards)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();

        if (singleColumn)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Star
            });

            foreach (var _ in cards)
            {
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
            }

            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetColumn(cards[i], 0);
                Grid.SetRow(cards[i], i);
            }
        }
        else
        {
            foreach (var _ in cards)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Star
                });
            }

            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetColumn(cards[i], i);
                Grid.SetRow(cards[i], 0);
            }
        }
    }
}
