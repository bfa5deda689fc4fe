/*
 * Handles the order form's line items, the customer and bonus-point fields, the running totals,
 * and saving. Adding, removing or editing a line, and typing in the amount fields, all lead to
 * RefreshSummary, which recomputes subtotal, discount, delivery, redeemed points and total, and
 * decides whether the bonus section is shown. Customer search is debounced and cancellable. It
 * shares one CancellationTokenSource field and the _isSelectingPrivateCustomer flag, which keeps
 * text and picker changes made by the code from restarting the search. Saving runs
 * BuildRequestAsync validation, then an optional СДЭК tariff check, then a server bonus quote,
 * then the save call; only after a successful save does it attach СДЭК and link a B2B draft.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class AddZakazPage : ContentPage
{
    /// <summary>
    /// Repeated additions of the same product merge into one line by ProductId. A repeat raises the
    /// quantity by one and stops at AvailableStock: with stock 3 and quantity 3, only the hint
    /// label changes. A new line uses the retail price for the "Частный" type, which is also
    /// assumed when no type is picked, and the wholesale price otherwise.
    /// </summary>
    private void AddProduct(OrderProductModel product)
    {
        var existing = OrderItems.FirstOrDefault(item => item.ProductId == product.Id);
        if (existing != null)
        {
            if (existing.Quantity >= existing.AvailableStock)
            {
                ProductsHintLabel.Text = $"Весь доступный остаток «{existing.Name}» уже добавлен";
            }
            else
            {
                // In this branch the search results stay open, so the user can keep adding the
                // same or other products.
                existing.Quantity++;
                RefreshSummary();
            }
            return;
        }

        var unitPrice = (OrderTypePicker.SelectedItem?.ToString() ?? "Частный") == "Частный" ? product.RetailPrice : product.WholesalePrice;
        var item = new OrderDraftItemModel
        {
            ProductId = product.Id,
            Name = product.Name,
            Articul = product.Articul,
            AvailableStock = product.AvailableStock,
            CatalogPrice = unitPrice,
            Quantity = 1,
            UnitPrice = unitPrice,
            UnitName = "шт."
        };
        // Subscribing before the line is added means later quantity or price edits on it refresh
        // the totals.
        SubscribeItem(item);
        OrderItems.Add(item);
        ProductResultsCard.IsVisible = false;
        ProductSearchEntry.Text = string.Empty;
        RefreshSummary();
    }

    /// <summary>
    /// The line to remove comes from the button's CommandParameter; any other sender is ignored.
    /// The handler is detached first, so a removed item can no longer trigger summary refreshes.
    /// </summary>
    private void RemoveItemButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: OrderDraftItemModel item })
        {
            return;
        }

        item.PropertyChanged -= OrderItem_PropertyChanged;
        OrderItems.Remove(item);
        RefreshSummary();
    }

    /// <summary>
    /// Detaching before attaching means repeated calls for the same item still leave one
    /// subscription from this method, so a single change does not run RefreshSummary twice.
    /// </summary>
    private void SubscribeItem(OrderDraftItemModel item)
    {
        item.PropertyChanged -= OrderItem_PropertyChanged;
        item.PropertyChanged += OrderItem_PropertyChanged;
    }

    /// <summary>
    /// Only properties that affect money or piece counts refresh the summary. Other changes, such
    /// as the specification text, are ignored.
    /// </summary>
    private void OrderItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OrderDraftItemModel.Quantity)
            or nameof(OrderDraftItemModel.UnitPrice)
            or nameof(OrderDraftItemModel.LineTotal))
        {
            RefreshSummary();
        }
    }

    /// <summary>
    /// Shared handler for the amount fields: any text change recomputes the totals.
    /// </summary>
    private void AmountField_TextChanged(object? sender, TextChangedEventArgs e) => RefreshSummary();

    /// <summary>
    /// Text that is not an integer of zero or more, including empty text, null or a negative
    /// number, counts as zero requested points.
    /// </summary>
    private int OrderRequestedPoints => int.TryParse(OrderBonusPointsEntry?.Text, out var value) && value >= 0 ? value : 0;

    /// <summary>
    /// Builds the server bonus quote from the current lines, using the same clamped discount
    /// arithmetic as RefreshSummary. Subtotal 1 999 at 5% gives 99.95, which rounds away from zero
    /// to 100. The checked cast throws OverflowException rather than wrapping. The customer cast
    /// expects a SitePrivateCustomerModel to be selected, and both callers check for one first.
    /// </summary>
    private StaffBonusQuoteRequest BuildOrderBonusQuote(int requested)
    {
        var subtotal = OrderItems.Sum(item => item.LineTotal);
        var percent = Math.Clamp(ParseInt(DiscountEntry.Text), 0, 20);
        var discount = (long)Math.Round(subtotal * percent / 100m, MidpointRounding.AwayFromZero);
        return new StaffBonusQuoteRequest
        {
            CustomerId = ((SitePrivateCustomerModel)PrivateCustomerPicker.SelectedItem!).Id,
            RequestedPoints = requested,
            PromoDiscountRub = checked((int)discount),
            Lines = [.. OrderItems.Select(item => new StaffBonusQuoteLine
            { ProductId = item.ProductId, UnitPriceRub = item.UnitPrice, Quantity = item.Quantity })]
        };
    }

    /// <summary>
    /// Customer search runs only in "work" user mode and only while the code is not itself changing
    /// the picker or text. Typing anything other than the selected customer's full name drops the
    /// selection. Each keystroke cancels the previous search and clears the results. Fewer than two
    /// trimmed characters stops there; otherwise the search waits 250 ms and then queries the
    /// server.
    /// </summary>
    private async void PrivateCustomerSearchEntry_TextChanged(object? sender, Microsoft.Maui.Controls.TextChangedEventArgs e)
    {
        if (_isSelectingPrivateCustomer || Preferences.Get("UserMode", string.Empty) != "work")
        {
            return;
        }

        if (PrivateCustomerPicker.SelectedItem is SitePrivateCustomerModel selected &&
            !string.Equals(e.NewTextValue, selected.FullName, StringComparison.Ordinal))
        {
            // Raising the flag around the reset marks this picker change as made by the code
            // rather than the user.
            _isSelectingPrivateCustomer = true;
            PrivateCustomerPicker.SelectedItem = null;
            _isSelectingPrivateCustomer = false;
        }

        _customerSearchCancellation?.Cancel();
        PrivateCustomerResults.Clear();
        PrivateCustomerResultsBorder.IsVisible = false;

        var search = e.NewTextValue?.Trim() ?? string.Empty;
        if (search.Length < 2)
        {
            return;
        }

        // Each search owns its own token source, stored in the field so that the next keystroke or
        // a result click can cancel it.
        var cancellation = new CancellationTokenSource();
        _customerSearchCancellation = cancellation;

        try
        {
            await Task.Delay(250, cancellation.Token);
            var customers = await _apiServices.SearchSitePrivateCustomersAsync(
                false,
                search,
                cancellation.Token);
            // A cancellation requested after the call returned without throwing is caught here, so
            // results from an older query are not shown.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            foreach (var customer in customers)
            {
                PrivateCustomerResults.Add(customer);
            }

            PrivateCustomerResultsBorder.IsVisible = PrivateCustomerResults.Count > 0;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Подбор — вспомогательная функция: ошибка поиска не должна влиять
            // на уже выбранного покупателя или на возможность сохранить заказ.
        }
        finally
        {
            // The shared field is cleared only if no newer search has replaced it, so an older
            // search that finishes late cannot drop the newer one's token. The local source is
            // disposed on every path.
            if (ReferenceEquals(_customerSearchCancellation, cancellation))
            {
                _customerSearchCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Selecting a result cancels any pending search, makes the chosen customer the only entry in
    /// _privateCustomers, then selects it and puts its full name in the search box. The flag stays
    /// raised for the whole sequence, so setting the text does not start a search or drop the
    /// selection in PrivateCustomerSearchEntry_TextChanged.
    /// </summary>
    private void PrivateCustomerResult_Clicked(object? sender, EventArgs e)
    {
        if (_isReadOnly || sender is not Button { CommandParameter: SitePrivateCustomerModel customer })
        {
            return;
        }

        _customerSearchCancellation?.Cancel();
        _isSelectingPrivateCustomer = true;
        _privateCustomers.Clear();
        _privateCustomers.Add(customer);
        PrivateCustomerPicker.SelectedItem = customer;
        PrivateCustomerSearchEntry.Text = customer.FullName;
        PrivateCustomerResults.Clear();
        PrivateCustomerResultsBorder.IsVisible = false;
        _isSelectingPrivateCustomer = false;
        RefreshSummary();
    }

    /// <summary>
    /// Clears the customer the same way, with the flag raised so that emptying the text box does
    /// not start a search. RefreshSummary then hides the clear button and can hide the bonus
    /// section.
    /// </summary>
    private void PrivateCustomerClear_Clicked(object? sender, EventArgs e)
    {
        if (_isReadOnly) return;
        _customerSearchCancellation?.Cancel(); _isSelectingPrivateCustomer = true;
        PrivateCustomerPicker.SelectedItem = null; PrivateCustomerSearchEntry.Text = string.Empty;
        PrivateCustomerResults.Clear(); PrivateCustomerResultsBorder.IsVisible = false; _isSelectingPrivateCustomer = false;
        RefreshSummary();
    }

    /// <summary>
    /// Any edit to the requested points invalidates the last server quote.
    /// </summary>
    private void OrderBonusPointsEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        _orderBonusQuote = null;
        RefreshSummary();
    }

    /// <summary>
    /// Asks the server for the largest redeemable amount by requesting int.MaxValue, then writes
    /// the returned Maximum into the entry. Guard failures are thrown so that the single catch
    /// shows them all as one alert. The quote is stored after the text is assigned, so it survives
    /// even if that assignment raises OrderBonusPointsEntry_TextChanged.
    /// </summary>
    private async void OrderBonusMax_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_loadedOrderId.HasValue) throw new InvalidOperationException("Списание возможно при создании нового заказа.");
            if (PrivateCustomerPicker.SelectedItem is not SitePrivateCustomerModel customer ||
                !customer.Emailverified || customer.Balance <= 0)
                throw new InvalidOperationException("Выберите покупателя с подтверждённым email и доступными баллами.");
            if (OrderItems.Count == 0) throw new InvalidOperationException("Добавьте товары.");
            var quote = await _apiServices.QuoteSiteBonusAsync(BuildOrderBonusQuote(int.MaxValue), false);
            OrderBonusPointsEntry.Text = quote.Maximum.ToString();
            _orderBonusQuote = quote;
            RefreshSummary();
        }
        catch (Exception ex) { await DisplayAlert("Бонусы", ex.Message, "ОК"); }
    }

    /// <summary>
    /// Runs during save, and zero points need no check. Otherwise the order must be new, in "work"
    /// mode, of the "Частный" type and with a Club customer, and the server must agree to redeem
    /// exactly the requested amount. For example, a request for 500 that the quote redeems as 300
    /// throws, and SaveButton_Clicked shows the message without saving.
    /// </summary>
    private async Task ValidateOrderBonusAsync()
    {
        var requested = OrderRequestedPoints;
        if (requested == 0) return;
        if (_loadedOrderId.HasValue || Preferences.Get("UserMode", string.Empty) != "work" ||
            OrderTypePicker.SelectedItem?.ToString() != "Частный" ||
            PrivateCustomerPicker.SelectedItem is not SitePrivateCustomerModel)
            throw new InvalidOperationException("Списание возможно только в новом частном заказе с покупателем Club.");
        var quote = await _apiServices.QuoteSiteBonusAsync(BuildOrderBonusQuote(requested), false);
        if (quote.Redeemed != requested)
            throw new InvalidOperationException($"Доступно списать {quote.Maximum}, запрошено {requested}.");
        _orderBonusQuote = quote;
    }

    /// <summary>
    /// A provisional client-side calculation from the current fields; every item, amount, customer
    /// and bonus change ends up here.
    /// </summary>
    private void RefreshSummary()
    {
        var subtotal = OrderItems.Sum(item => item.LineTotal);
        // Null-conditional access lets this run before the XAML controls exist. The percent is
        // clamped to 0–20 here, while BuildRequestAsync rejects values outside that range instead.
        var percent = Math.Clamp(ParseInt(DiscountEntry?.Text), 0, 20);
        var discount = (long)Math.Round(subtotal * percent / 100m, MidpointRounding.AwayFromZero);
        var delivery = Math.Max(0, ParseInt(DeliveryCostEntry?.Text));
        // Предварительный расчёт: окончательные проверки выполняет сервер при
        // каждом сохранении с учётом актуальных цен, акций и баланса покупателя.
        var selectedCustomer = PrivateCustomerPicker?.SelectedItem as SitePrivateCustomerModel;
        // Points are capped at a quarter of the discounted subtotal, using integer division.
        // Subtotal 10 000 with 10% off gives 9 000, so at most 2 250 points; with a verified
        // balance of 1 000, the maximum becomes 1 000.
        var maximumByCheque = (int)Math.Min(int.MaxValue, Math.Max(0, subtotal - discount) / 4L);
        // No customer or an unverified email means zero usable balance, and a negative balance
        // counts as zero.
        var availableBalance = selectedCustomer?.Emailverified == true ? Math.Max(0, selectedCustomer.Balance) : 0;
        var maximum = Math.Min(availableBalance, maximumByCheque);
        // Redemption is offered only for a new, editable order in "work" mode whose
        // _currentOrderType is "Частный" and whose maximum is positive.
        var canRedeem = !_loadedOrderId.HasValue && !_isReadOnly && Preferences.Get("UserMode", string.Empty) == "work" &&
            _currentOrderType == "Частный" &&
            maximum > 0;
        if (OrderBonusSection is not null)
        {
            OrderBonusSection.IsVisible = canRedeem; OrderBonusSection.IsEnabled = canRedeem;
        }
        if (PrivateCustomerClearButton is not null)
        {
            PrivateCustomerClearButton.IsVisible = selectedCustomer is not null; PrivateCustomerClearButton.IsEnabled = !_isReadOnly;
        }
        // When redemption is not possible, any nonzero entry is reset to "0", so old points are
        // not carried into the request.
        if (!canRedeem && OrderRequestedPoints != 0) OrderBonusPointsEntry.Text = "0";
        var requestedPoints = _loadedOrderId.HasValue || !canRedeem ? 0 : OrderRequestedPoints;
        // A loaded order shows the bonus discount already recorded for it. A new order uses the
        // requested points capped at the maximum: a request of 3 000 against a maximum of 1 000
        // shows 1 000.
        var effectivePoints = _loadedOrderId.HasValue ? _loadedBonusDiscount : Math.Min(requestedPoints, maximum);
        var total = subtotal - discount + delivery - effectivePoints;

        // The labels are null before the page's controls are initialised, so the text updates are
        // skipped then.
        if (SubtotalLabel is null) return;
        SubtotalLabel.Text = $"{subtotal:N0} ₽";
        DiscountAmountLabel.Text = $"−{discount:N0} ₽";
        DeliveryAmountLabel.Text = $"{delivery:N0} ₽";
        BonusAmountLabel.Text = $"−{effectivePoints:N0} ₽";
        if (OrderBonusHint is not null && canRedeem) OrderBonusHint.Text =
            $"Баланс: {availableBalance} · доступно для этого заказа: {maximum}. " +
            "Окончательная сумма проверяется сервером при сохранении.";
        TotalAmountLabel.Text = $"{total:N0} ₽";
        // Shows distinct lines and total pieces: lines with quantities 3 and 2 show 2 positions
        // and 5 pieces.
        ItemsCountLabel.Text = $"{OrderItems.Count} позиций · {OrderItems.Sum(item => item.Quantity)} шт.";
    }

    /// <summary>
    /// Validation runs before the busy state is set, so invalid input only shows an alert. For a
    /// new СДЭК selection the tariff is previewed again, its pickup address replaces the typed
    /// address, and the delivery cost is read from the entry again. The bonus check comes next, and
    /// only then is the order saved. An exception in any of these steps reaches the outer catch,
    /// and SetBusy(false) runs on every path.
    /// </summary>
    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy || _isReadOnly)
        {
            return;
        }

        var request = await BuildRequestAsync();
        if (request is null)
        {
            return;
        }

        SetBusy(true, "Сохранение заказа…");

        try
        {
            var prepareCdek = IsNewCdekSelection();
            if (prepareCdek)
            {
                var quote = await PreviewCdekAsync();
                if (quote is null)
                {
                    await DisplayAlert("Расчёт СДЭК", "Не удалось подтвердить тариф. Проверьте сообщение под ПВЗ; заказ не сохранён.", "ОК");
                    return;
                }

                request.DeliveryAddress = quote.PickupAddress;
                request.DeliveryCost = Math.Max(0, ParseInt(DeliveryCostEntry.Text));
            }

            await ValidateOrderBonusAsync();
            var result = await _apiServices.SaveOrderAsync(request);
            if (!result.Success)
            {
                await DisplayAlert("Заказ не сохранён", result.Message, "ОК");
                return;
            }

            // Attaching СДЭК needs the new order ID. If attaching fails, the saved order is loaded
            // into the page so the user edits it instead of creating it again.
            if (prepareCdek)
            {
                if (result.OrderId is not > 0)
                {
                    await DisplayAlert(
                        "Заказ сохранён, СДЭК не прикреплён",
                        "Сервер не вернул ID заказа. Откройте его из списка и повторите привязку СДЭК.",
                        "ОК");
                    return;
                }

                try
                {
                    await _apiServices.PrepareTransportCdekAsync(new TransportCdekPrepareModel
                    {
                        OrderId = result.OrderId.Value,
                        CityCode = _cdekCityCode,
                        PointCode = _cdekPointCode!
                    });
                }
                catch (Exception exception)
                {
                    _requestedOrderId = result.OrderId.Value;
                    await DisplayAlert(
                        "Заказ сохранён, СДЭК не прикреплён",
                        "Заказ уже существует. Не создавайте его повторно. Откройте заказ и проверьте ПВЗ. " + exception.Message,
                        "ОК");
                    await LoadOrderAsync(result.OrderId.Value);
                    return;
                }
            }

            // A B2B draft is linked only for a "Поставка" order with a returned ID. The draft ID
            // is cleared only when the link call succeeds, and a failure is reported while the
            // saved order stays as it is.
            if (_b2bDraftId is > 0 && result.OrderId is > 0 && request.OrderType == "Поставка")
            {
                try { await _apiServices.GrowthWriteAsync($"site-growth-admin/b2b/drafts/{_b2bDraftId.Value}/link", new { orderId = result.OrderId.Value }); _b2bDraftId = null; }
                catch (Exception ex) { await DisplayAlert("Заказ создан", "Заказ сохранён, но связь с B2B-заявкой не обновлена. Повторно заказ не создавайте: " + ex.Message, "ОК"); }
            }
            await DisplayAlert("Готово", result.Message, "ОК");
            // Afterwards an existing order is reloaded, a new "Поставка" order is opened by its
            // returned ID, and any other new order leaves an empty form.
            if (_loadedOrderId.HasValue)
            {
                await LoadOrderAsync(_loadedOrderId.Value);
            }
            else if (request.OrderType == "Поставка" && result.OrderId is not null)
            {
                _requestedOrderId = result.OrderId.Value;
                await LoadOrderAsync(result.OrderId.Value);
            }
            else
            {
                ClearForm();
            }
        }
        catch (Exception exception)
        {
            await DisplayAlert("Заказ не сохранён", exception.Message, "ОК");
        }
        finally
        {
            SetBusy(false, "Загрузка…");
        }
    }

    /// <summary>
    /// Checks the form in a fixed order and stops at the first problem, which is shown as an alert
    /// while null is returned; only then are the fields mapped into a request.
    /// </summary>
    private async Task<SaveOrderRequestModel?> BuildRequestAsync()
    {
        var mode = Preferences.Get("UserMode", string.Empty);
        var type = OrderTypePicker.SelectedItem?.ToString();
        var warehouse = WarehousePicker.SelectedItem as OrderWarehouseModel;
        var counterparty = CounterpartyPicker.SelectedItem as OrderCounterpartyModel;
        if (string.IsNullOrWhiteSpace(mode))
        {
            return await ValidationError("Не выбран режим работы приложения.");
        }
        if (string.IsNullOrWhiteSpace(type))
        {
            return await ValidationError("Выберите тип заказа.");
        }
        if (warehouse is null)
        {
            return await ValidationError("Выберите основной склад.");
        }
        if (type != "Частный" && counterparty is null)
        {
            return await ValidationError("Выберите действующий договор.");
        }
        if (string.IsNullOrWhiteSpace(ClientNameEntry.Text))
        {
            return await ValidationError("Укажите клиента.");
        }
        if (OrderItems.Count == 0)
        {
            return await ValidationError("Добавьте хотя бы одну позицию.");
        }
        if (IsNewCdekSelection() && string.IsNullOrWhiteSpace(PhoneEntry.Text))
        {
            return await ValidationError("Для отправки СДЭК укажите телефон получателя.");
        }
        // A СДЭК selection is accepted only if the last quote matches the city and pickup point
        // selected now, so changing the point after a quote requires a new one.
        if (IsNewCdekSelection() &&
            (_cdekCityCode <= 0 || string.IsNullOrWhiteSpace(_cdekPointCode) ||
             _cdekLastQuote is null || _cdekLastQuote.CityCode != _cdekCityCode ||
             _cdekLastQuote.PickupCode != _cdekPointCode))
        {
            return await ValidationError("Для доставки СДЭК выберите город и ПВЗ и дождитесь расчёта стоимости.");
        }
        // Any delivery type other than "Самовывоз", including no selection, needs an address.
        if (DeliveryTypePicker.SelectedItem?.ToString() != "Самовывоз" && string.IsNullOrWhiteSpace(DeliveryAddressEntry.Text))
        {
            return await ValidationError("Укажите адрес доставки.");
        }

        var percent = ParseInt(DiscountEntry.Text);
        var deliveryCost = ParseInt(DeliveryCostEntry.Text);
        var paidAmount = ParseInt(PaidAmountEntry.Text);
        if (percent < 0 || percent > 20)
        {
            return await ValidationError("Скидка должна быть от 0 до 20%.");
        }
        if (deliveryCost < 0 || paidAmount < 0)
        {
            return await ValidationError("Суммы не могут быть отрицательными.");
        }

        var subtotal = OrderItems.Sum(item => item.LineTotal);
        var discount = (long)Math.Round(subtotal * percent / 100m, MidpointRounding.AwayFromZero);
        var requestedPoints = _loadedOrderId.HasValue ? 0 : OrderRequestedPoints;
        if (requestedPoints > 0)
        {
            if (mode != "work" || type != "Частный" ||
                PrivateCustomerPicker.SelectedItem is not SitePrivateCustomerModel)
                return await ValidationError("Для списания бонусов выберите покупателя Club.");
        }
        // Applies the same 25% cap as RefreshSummary but without the balance limit, which the
        // server quote checks. Subtotal 1 000 with no discount allows up to 250 points.
        if (requestedPoints < 0 || requestedPoints > (subtotal - discount) / 4L)
            return await ValidationError("Списание превышает 25% стоимости товаров после скидки.");
        // An existing order subtracts its recorded bonus discount and a new one subtracts the
        // requested points: 9 000 after discount, plus 300 delivery, minus 500 points gives 8 800.
        var total = subtotal - discount + deliveryCost - (_loadedOrderId.HasValue ? _loadedBonusDiscount : requestedPoints);
        if (total > int.MaxValue)
        {
            return await ValidationError("Сумма заказа слишком велика.");
        }
        if (paidAmount > total)
        {
            return await ValidationError("Оплачено больше итоговой суммы заказа.");
        }

        // A new order is always sent as "Создан", and only a loaded order takes its status from
        // the picker. "Выполнен" requires payment equal to the total, and "Отменён" requires a
        // reason.
        var status = _loadedOrderId.HasValue
            ? StatusPicker.SelectedItem?.ToString() ?? "Создан"
            : "Создан";
        if (status == "Выполнен" && paidAmount != total)
        {
            return await ValidationError("Для выполнения заказ должен быть полностью оплачен.");
        }
        if (status == "Отменён" && string.IsNullOrWhiteSpace(CancellationReasonEditor.Text))
        {
            return await ValidationError("Укажите причину отмены.");
        }

        // SiteCustomerId is sent only for a "Частный" order in "work" mode, and CounterpartyId
        // only for other types. The planned date is sent only when its switch is on and a date is
        // set.
        return new SaveOrderRequestModel
        {
            Id = _loadedOrderId,
            Mode = mode,
            OrderType = type,
            SiteCustomerId = type == "Частный" && mode == "work"
                ? (PrivateCustomerPicker.SelectedItem as SitePrivateCustomerModel)?.Id
                : null,
            RedeemPoints = requestedPoints,
            WarehouseId = warehouse.Id,
            CounterpartyId = type == "Частный" ? null : counterparty?.Id,
            ClientName = ClientNameEntry.Text.Trim(),
            Phone = NullIfWhiteSpace(PhoneEntry.Text),
            Email = NullIfWhiteSpace(EmailEntry.Text),
            DeliveryType = DeliveryTypePicker.SelectedItem?.ToString() ?? "Самовывоз",
            DeliveryAddress = NullIfWhiteSpace(DeliveryAddressEntry.Text),
            PlannedDeliveryDate = PlannedDateSwitch.IsToggled && PlannedDatePicker.Date.HasValue
                ? DateOnly.FromDateTime(PlannedDatePicker.Date.Value)
                : null,
            DiscountPercent = (short)percent,
            DeliveryCost = deliveryCost,
            PaidAmount = paidAmount,
            PaymentType = PaymentTypePicker.SelectedItem?.ToString() ?? "Не указан",
            Status = status,
            Comment = NullIfWhiteSpace(CommentEditor.Text),
            CancellationReason = NullIfWhiteSpace(CancellationReasonEditor.Text),
            Items = [.. OrderItems.Select(item => new SaveOrderLineRequestModel
            {
                ProductId = item.ProductId,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                UnitName = item.UnitName,
                Specification = NullIfWhiteSpace(item.Specification)
            })]
        };
    }

    /// <summary>
    /// Returning null with the request type lets each validation branch show its alert and exit in
    /// one statement.
    /// </summary>
    private async Task<SaveOrderRequestModel?> ValidationError(string message)
    {
        await DisplayAlert("Проверьте данные", message, "ОК");
        return null;
    }

    /// <summary>
    /// Clearing an existing order reloads it from the server and discards edits, while a new
    /// order's form is simply emptied.
    /// </summary>
    private async void ClearButton_Clicked(object? sender, EventArgs e)
    {
        if (_loadedOrderId.HasValue)
        {
            await LoadOrderAsync(_loadedOrderId.Value);
        }
        else
        {
            ClearForm();
        }
    }
}
