/*
 * Manages an order-editing page: it switches the form between a two-column desktop layout and a
 * stacked mobile layout, fills the form from a B2B supply draft, and loads warehouses and existing
 * orders. InitializePageAsync loads the warehouse list once, then loads the requested order or
 * clears the form when no order is requested any more. LoadOrderAsync resets the CDEK delivery
 * state, applies the order, and for orders created in the app looks up an existing CDEK shipment.
 * If a shipment exists, the delivery controls are locked. SetBusy brackets each server call so the
 * busy indicator is cleared in finally blocks even when a call fails.
 */
using BrireLor.Models;
using CommunityToolkit.Maui.Storage;
using System.Text;
using System.Text.Json;
using BrireLor.Services;
using CommunityToolkit.Maui.Views;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace BrireLor;

public partial class AddZakazPage : ContentPage
{
    /// <summary>
    /// Runs on every size change and rebuilds the row and column definitions of four grids from
    /// scratch. It then places each child explicitly: side by side when the width is at least 800,
    /// stacked otherwise.
    /// </summary>
    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // Width can be zero or negative before the page is first measured, so no layout is chosen
        // from that value.
        if (Width <= 0)
            return;

        // The breakpoint is inclusive: a width of 800 gets the desktop layout, and 799.9 gets the
        // mobile one.
        var isDesktop = Width >= 800;

        // =========================
        // ПАДДИНГИ И ОТСТУПЫ
        // =========================

        FormContent.Padding = isDesktop
            ? new Thickness(18, 12, 18, 25)
            : new Thickness(7, 7, 7, 18);

        HeaderCard.Padding = isDesktop
            ? new Thickness(18)
            : new Thickness(10);

        ClientCard.Padding = isDesktop
            ? new Thickness(18)
            : new Thickness(12);

        DeliveryCard.Padding = isDesktop
            ? new Thickness(18)
            : new Thickness(12);

        ProductCard.Padding = isDesktop
            ? new Thickness(18)
            : new Thickness(12);

        // =========================
        // ОЧИСТКА СЕТОК
        // =========================

        HeaderGrid.ColumnDefinitions.Clear();
        // All four grids are emptied first because this handler runs repeatedly; without clearing,
        // each resize would append more rows and columns to the old ones.
        HeaderGrid.RowDefinitions.Clear();

        ContactsGrid.ColumnDefinitions.Clear();
        ContactsGrid.RowDefinitions.Clear();

        AdaptiveFormGrid.ColumnDefinitions.Clear();
        AdaptiveFormGrid.RowDefinitions.Clear();

        BottomGrid.ColumnDefinitions.Clear();
        BottomGrid.RowDefinitions.Clear();

        // =========================
        // DESKTOP LAYOUT
        // =========================

        if (isDesktop)
        {
            // HeaderGrid

            HeaderGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            // The star column takes the remaining width for the title block, while the Auto column
            // shrinks to the badge's own size at the right edge.
            HeaderGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Auto
                });

            HeaderGrid.RowDefinitions.Add(
                new RowDefinition
                {
                    Height = GridLength.Auto
                });

            // Row and column are reassigned on every call because attached values from the
            // previous layout stay on the child until they are overwritten.
            Grid.SetColumn(HeaderTextBlock, 0);
            Grid.SetRow(HeaderTextBlock, 0);

            Grid.SetColumn(SourceBadge, 1);
            Grid.SetRow(SourceBadge, 0);

            SourceBadge.HorizontalOptions = LayoutOptions.End;

            PageTitleLabel.FontSize = 24;

            // ContactsGrid

            ContactsGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            ContactsGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            ContactsGrid.RowDefinitions.Add(
                new RowDefinition
                {
                    Height = GridLength.Auto
                });

            Grid.SetColumn(PhoneSection, 0);
            Grid.SetRow(PhoneSection, 0);

            Grid.SetColumn(EmailSection, 1);
            Grid.SetRow(EmailSection, 0);

            // AdaptiveFormGrid

            AdaptiveFormGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            AdaptiveFormGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            AdaptiveFormGrid.RowDefinitions.Add(
                new RowDefinition
                {
                    Height = GridLength.Auto
                });

            Grid.SetColumn(ClientCard, 0);
            Grid.SetRow(ClientCard, 0);

            Grid.SetColumn(DeliveryCard, 1);
            Grid.SetRow(DeliveryCard, 0);

            // BottomGrid

            BottomGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            BottomGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = GridLength.Star
                });

            BottomGrid.RowDefinitions.Add(
                new RowDefinition
                {
                    Height = GridLength.Auto
                });

                       // The bottom grid's children are addressed by position, not by name, so
                       // their order in the grid decides which one goes left. With fewer than two
                       // children, none are repositioned.
                       if (BottomGrid.Children.Count >= 2)
                   {
                        BottomGrid.SetColumn(BottomGrid.Children[0], 0);
                     BottomGrid.SetRow(BottomGrid.Children[0], 0);

                     BottomGrid.SetColumn(BottomGrid.Children[1], 1);
                     BottomGrid.SetRow(BottomGrid.Children[1], 0);
                   }

            // Returning here keeps the mobile definitions below from being added on top of the
            // desktop ones.
            return;
        }

        // =========================
        // MOBILE LAYOUT
        // =========================

        HeaderGrid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = GridLength.Star
            });

        HeaderGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        // A second Auto row lets the badge sit under the title instead of beside it.
        HeaderGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        Grid.SetColumn(HeaderTextBlock, 0);
        Grid.SetRow(HeaderTextBlock, 0);

        Grid.SetColumn(SourceBadge, 0);
        Grid.SetRow(SourceBadge, 1);

        // The badge is left-aligned on mobile because it now sits under the title's left edge
        // rather than in a right-hand column.
        SourceBadge.HorizontalOptions = LayoutOptions.Start;

        PageTitleLabel.FontSize = 20;

        // ContactsGrid

        ContactsGrid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = GridLength.Star
            });

        ContactsGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        ContactsGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        Grid.SetColumn(PhoneSection, 0);
        Grid.SetRow(PhoneSection, 0);

        // On mobile, email moves to a second row under the phone field in the single column.
        Grid.SetColumn(EmailSection, 0);
        Grid.SetRow(EmailSection, 1);

        // AdaptiveFormGrid

        AdaptiveFormGrid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = GridLength.Star
            });

        AdaptiveFormGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        AdaptiveFormGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        Grid.SetColumn(ClientCard, 0);
        Grid.SetRow(ClientCard, 0);

        // The delivery card drops below the client card, using the second Auto row.
        Grid.SetColumn(DeliveryCard, 0);
        Grid.SetRow(DeliveryCard, 1);

        // BottomGrid

        BottomGrid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = GridLength.Star
            });

        BottomGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

        BottomGrid.RowDefinitions.Add(
            new RowDefinition
            {
                Height = GridLength.Auto
            });

              // The same first-two-children rule applies as in the desktop branch, but the second
              // child goes to row 1 instead of column 1.
              if (BottomGrid.Children.Count >= 2)
         {
              BottomGrid.SetColumn(BottomGrid.Children[0], 0);
              BottomGrid.SetRow(BottomGrid.Children[0], 0);
         
              BottomGrid.SetColumn(BottomGrid.Children[1], 0);
              BottomGrid.SetRow(BottomGrid.Children[1], 1);
         }
    }

    /// <summary>
    /// Fills the form from a B2B draft, but only when the draft's kind is "supply"; any other kind
    /// returns without a message.
    /// </summary>
    private async Task PrefillB2BAsync(long draftId)
    {
        try
        {
            var draft = await _apiServices.GrowthReadAsync($"site-growth-admin/b2b/drafts/{draftId}");
            var data = draft;
            // GetProperty throws when a key is absent, and GetString throws for non-string values;
            // both cases end in the alert in the catch block below.
            if (data.GetProperty("draft_kind").GetString() != "supply")
                return;
            // The flag is true only while the picker selection is assigned.
            // ConfigureOrderTypeAsync is then awaited explicitly with the same type.
            _isInitializing = true;
            OrderTypePicker.SelectedItem = "Поставка";
            _currentOrderType = "Поставка";
            _isInitializing = false;
            await ConfigureOrderTypeAsync("Поставка");
            ClientNameEntry.Text = data.GetProperty("client_name").GetString() ?? "";
            PhoneEntry.Text = data.GetProperty("phone").GetString() ?? "";
            EmailEntry.Text = data.GetProperty("email").GetString() ?? "";
            // A null "requirements" value turns into an empty string in the concatenation, leaving
            // only the draft-number line.
            CommentEditor.Text = $"B2B-заявка (черновик #{draftId}).\n" + data.GetProperty("requirements").GetString();
            PageSubtitleLabel.Text = "Из B2B-заявки · выберите действующий договор и товары";
            // The draft id is recorded only after every field has been filled, so a failure
            // partway leaves the previous value unchanged.
            _b2bPrefilledId = draftId;
        }
        catch (Exception ex) { await DisplayAlertAsync("B2B-заявка", "Не удалось перенести черновик: " + ex.Message, "ОК"); }
    }

    /// <summary>
    /// Does nothing while another operation holds the busy state. Warehouses are loaded before any
    /// order so the warehouse list exists when the order is applied.
    /// </summary>
    private async Task InitializePageAsync()
    {
        if (_isBusy) return;
        await LoadWarehousesAsync();
        // Example: requested 42 with 42 already loaded does nothing. Requested 42 with 7 loaded
        // reloads the order. Requested null with 42 loaded clears the form and forgets the loaded
        // id.
        if (_requestedOrderId is { } requestedOrderId && _loadedOrderId != requestedOrderId)
            await LoadOrderAsync(requestedOrderId);
        else if (_requestedOrderId is null && _loadedOrderId is not null)
        {
            _loadedOrderId = null;
            ClearForm();
        }
    }

    private async Task LoadWarehousesAsync()
    {
        // The loaded flag is set only on success, so a failed load is retried the next time the
        // page initializes.
        if (_warehousesLoaded) return;
        var userMode = Preferences.Get("UserMode", string.Empty);
        // Without a stored UserMode preference, no server call is made and the user is told why.
        if (string.IsNullOrWhiteSpace(userMode)) { await DisplayAlertAsync("Ошибка", "Не выбран режим работы приложения.", "ОК"); return; }
        SetBusy(true, "Загрузка складов…");
        try
        {
            var warehouses = await _apiServices.GetOrderWarehousesAsync(userMode);
            _warehouses.Clear();
            foreach (var w in warehouses) _warehouses.Add(w);
            _warehousesLoaded = true;
            // With exactly one warehouse, it is preselected; with several or none, the picker is
            // left unselected.
            if (_warehouses.Count == 1) WarehousePicker.SelectedIndex = 0;
        }
        catch (Exception ex) { await DisplayAlertAsync("Склады не загружены", ex.Message, "ОК"); }
        finally { SetBusy(false, "Загрузка…"); }
    }

    private async Task LoadOrderAsync(long id)
    {
        // Unlike the warehouse load, a missing UserMode here returns silently and never enters the
        // busy state.
        var userMode = Preferences.Get("UserMode", string.Empty); if (string.IsNullOrWhiteSpace(userMode)) return; SetBusy(true, "Загрузка заказа…");
        try
        {
            var order = await _apiServices.GetOrderAsync(userMode, id);
            // The finally block still clears the busy state after this early return.
            if (order is null) { await DisplayAlertAsync("Заказ", "Заказ не найден.", "ОК"); return; }
            // Any running city search is cancelled, and all stored CDEK choices are reset before
            // the order is applied. _cdekSelecting stays true while the pickers are reset below.
            _cdekCitySearchCancellation?.Cancel(); _cdekSelecting = true; _cdekExistingShipment = null; _cdekLastQuote = null; _cdekLastAutoCharge = 0; _cdekCityCode = 0; _cdekPointCode = "";
            TransportCompanyPicker.SelectedIndex = 0; CdekCitySearchEntry.Text = ""; CdekCityPicker.ItemsSource = null; CdekPointPicker.ItemsSource = null; CdekCityResultsBorder.IsVisible = false; _cdekSelecting = false;
            // The loaded id is recorded before ApplyOrderAsync runs.
            _loadedOrderId = order.Id; await ApplyOrderAsync(order);
            // Shipments are looked up only for orders whose source is "Приложение"; for every
            // other source, the shipment stays null.
            _cdekExistingShipment = order.OrderSource == "Приложение" ? await _apiServices.GetTransportCdekOrderAsync(order.Id) : null;
            if (_cdekExistingShipment is not null)
            {
                // The carrier picker is switched to СДЭК while _cdekSelecting is true, and the
                // city and pickup-point codes are taken from the existing shipment.
                _cdekSelecting = true; TransportCompanyPicker.SelectedItem = "СДЭК"; _cdekCityCode = _cdekExistingShipment.CityCode; _cdekPointCode = _cdekExistingShipment.PointCode; _cdekSelecting = false;
                // The chained assignment sets every carrier, CDEK and delivery input to disabled,
                // because the pickup point cannot change after the shipment is placed.
                CdekChooser.IsVisible = true; TransportCompanyPicker.IsEnabled = CdekCitySearchEntry.IsEnabled = CdekCityPicker.IsEnabled = CdekPointPicker.IsEnabled = DeliveryTypePicker.IsEnabled = DeliveryAddressEntry.IsEnabled = DeliveryCostEntry.IsEnabled = false;
                CdekCitySearchEntry.Text = $"Город назначения (код {_cdekCityCode})"; CdekQuoteStatus.Text = $"Отправление уже закреплено: {_cdekPointCode} · {_cdekExistingShipment.PointAddress} · {_cdekExistingShipment.State}. Изменять ПВЗ после оформления нельзя.";
                // Returning here skips the re-enabling below, so the locked state stays in place.
                return;
            }
            // With no shipment, inputs follow read-only mode, and the carrier picker also needs
            // _cdekAllowManualOrder to be enabled.
            TransportCompanyPicker.IsEnabled = !_isReadOnly && _cdekAllowManualOrder; CdekCitySearchEntry.IsEnabled = !_isReadOnly; CdekCityPicker.IsEnabled = !_isReadOnly; CdekPointPicker.IsEnabled = !_isReadOnly;
        }
        catch (Exception ex) { await DisplayAlertAsync("Заказ не загружен", ex.Message, "ОК"); }
        finally { SetBusy(false, "Загрузка…"); }
    }
}
