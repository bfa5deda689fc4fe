/*
 * Handles the edits and actions on a manufacturing order page. Picker handlers keep each product
 * and material line consistent with the user's choices. Buttons add or remove lines and send
 * workflow actions, purchases and document transfers to the API. Handlers return early while
 * `_loaded` is false or `_updatingDependentFields` is set. Code that rebinds or rewrites fields
 * sets that flag inside try/finally, so its own writes are not taken as user edits. Every server
 * action goes through ExecuteAsync, which builds the request from `_order` and the page controls,
 * shows the result and reloads the saved order; `_busy` makes these operations return at once
 * while it is set.
 */
using System.Globalization;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Syncfusion.Maui.Sliders;

namespace BrireLor;

public partial class ManufacturingOrderPage : ContentPage
{
    /// <summary>
    /// Walks up from the button to its card Border, then down to the details panel, flips the
    /// panel's visibility and sets the button text to match the new state. If the card or the panel
    /// is not found, nothing changes.
    /// </summary>
    private static void ToggleTemplateDetails(Button button, string cardStyleId, string detailsStyleId, string collapsedText, string expandedText)
    {
        var card = FindAncestorBorder(button, cardStyleId);
        var panel = card is null ? null : FindDescendantByStyleId<VerticalStackLayout>(card, detailsStyleId);
        if (panel is null) return;
        panel.IsVisible = !panel.IsVisible;
        button.Text = panel.IsVisible ? expandedText : collapsedText;
    }

    /// <summary>
    /// Starts at the source itself and follows Parent links, so the nearest matching Border wins. A
    /// null source, or a chain with no match, gives null.
    /// </summary>
    private static Border? FindAncestorBorder(Element? source, string styleId)
    {
        for (var item = source; item is not null; item = item.Parent)
            if (item is Border border && border.StyleId == styleId) return border;
        return null;
    }

    /// <summary>
    /// Searches depth-first and checks each child before its subtree, so the first match in visual
    /// order is returned. It descends only where GetElementChildren yields children, and does not
    /// search other container types.
    /// </summary>
    private static T? FindDescendantByStyleId<T>(Element root, string styleId) where T : Element
    {
        foreach (var child in GetElementChildren(root))
        {
            if (child is T matched && child.StyleId == styleId) return matched;
            if (FindDescendantByStyleId<T>(child, styleId) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// A Border yields its single content when that content is an Element, and a Layout yields its
    /// Element children. Anything else yields nothing, which ends the search along that branch.
    /// </summary>
    private static IEnumerable<Element> GetElementChildren(Element element)
    {
        if (element is Border { Content: Element content }) { yield return content; yield break; }
        if (element is Layout layout)
            foreach (var child in layout.Children.OfType<Element>())
                yield return child;
    }

    private void DeliveryTypePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Ignores changes made while loading or while another handler is rewriting fields, so that
        // saved carrier values survive a reload.
        if (!_loaded || _updatingDependentFields) return;
        ApplyDeliveryFieldState(clearInapplicableValues: true);
    }

    private void ApplyDeliveryFieldState(bool clearInapplicableValues)
    {
        // With no selection, the delivery type is treated as "Самовывоз", which is not a carrier
        // type, so the carrier fields become read-only.
        var deliveryType = DeliveryTypePicker.SelectedItem?.ToString() ?? "Самовывоз";
        var usesCarrier = UsesExternalCarrier(deliveryType);
        // Carrier fields are editable only in the two early statuses and only for carrier
        // delivery. For example, with status "Согласован" and "Курьер" the carrier placeholders
        // appear, but both entries stay read-only.
        var canEdit = _order.Status is "Черновик" or "На согласовании" && usesCarrier;
        CarrierEntry.IsReadOnly = !canEdit;
        CarrierPaymentEntry.IsReadOnly = !canEdit;
        CarrierEntry.Placeholder = usesCarrier ? "Название перевозчика" : "Не применяется";
        CarrierPaymentEntry.Placeholder = usesCarrier ? "Условия оплаты перевозки" : "Не применяется";
        // Values are cleared only when the caller asks for it and the delivery type has no
        // carrier. The flag is held during clearing, so handlers that check it ignore these
        // writes.
        if (!clearInapplicableValues || usesCarrier) return;
        _updatingDependentFields = true;
        try
        {
            _order.Carrier = null;
            _order.CarrierPaymentTerms = null;
            CarrierEntry.Text = string.Empty;
            CarrierPaymentEntry.Text = string.Empty;
        }
        finally { _updatingDependentFields = false; }
    }

    /// <summary>
    /// Exactly two delivery types count as using a carrier. The match is exact and case-sensitive.
    /// </summary>
    private static bool UsesExternalCarrier(string deliveryType) =>
        deliveryType is "Курьер" or "Транспортная компания";

    private void SampleRequiredSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!_loaded || sender is not Switch sw || sw.BindingContext is not ManufacturingOrderItemModel item) return;
        // Switching the sample off discards the sample details, while switching it on keeps
        // whatever is already there.
        if (!e.Value) item.SampleDetails = null;
    }

    private void ProductPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (sender is not Picker picker || picker.BindingContext is not ManufacturingOrderItemModel item) return;
        // The product's fields are copied even during loading. Only the card refresh below is
        // limited to user changes.
        if (picker.SelectedItem is ManufacturingProductModel product)
        {
            item.ProductId = product.Id;
            item.CategoryId = product.CategoryId;
            item.Name = product.Name;
            item.Article = product.Article;
            // SelectedCategory becomes null when the product's category is missing from
            // Categories, while CategoryId still takes the product's value.
            item.SelectedCategory = Categories.FirstOrDefault(category => category.Id == product.CategoryId);
        }
        else item.ProductId = null;
        if (!_loaded || _updatingDependentFields) return;
        _updatingDependentFields = true;
        try { RefreshTemplateCard(picker, item); }
        finally { _updatingDependentFields = false; }
    }

    private void CategoryPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Only a category selection updates CategoryId. Clearing the picker leaves the previous id
        // in place.
        if (sender is Picker picker
            && picker.BindingContext is ManufacturingOrderItemModel item
            && picker.SelectedItem is ManufacturingCategoryModel category)
            item.CategoryId = category.Id;
    }

    private void UseNewProductButton_Clicked(object sender, EventArgs e)
    {
        // Turns the line into a new, unlinked product by clearing its link, article and name.
        // CategoryId is kept.
        if (sender is not Button { CommandParameter: ManufacturingOrderItemModel item } button) return;
        _updatingDependentFields = true;
        try
        {
            item.SelectedProduct = null;
            item.ProductId = null;
            item.Article = null;
            item.Name = string.Empty;
            RefreshTemplateCard(button, item);
        }
        finally { _updatingDependentFields = false; }
    }

    private void MaterialPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Loading and rebinding set the picker from the saved line; only a user's choice copies the stock item.
        if (!_loaded || _updatingDependentFields || sender is not Picker picker || picker.BindingContext is not ManufacturingOrderMaterialModel material) return;
        // A line supplied by the customer carries no stock link and no cost, whatever the picker
        // shows.
        if (material.Source == "Заказчик")
        {
            material.SelectedMaterial = null;
            material.SkladItemId = null;
            material.UnitCost = 0;
            return;
        }
        if (picker.SelectedItem is ManufacturingMaterialLookupModel stock)
        {
            material.SkladItemId = stock.Id;
            material.Name = stock.Name;
            material.Category = stock.Category;
            material.UnitName = stock.UnitName;
            material.UnitCost = stock.UnitCost;
            RefreshTemplateCard(picker, material);
            return;
        }
        // A selection that is not a stock item drops the link but keeps the copied name, unit and
        // cost.
        material.SkladItemId = null;
    }

    private void MaterialSourcePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (!_loaded || _updatingDependentFields || sender is not Picker { BindingContext: ManufacturingOrderMaterialModel material } picker) return;
        _updatingDependentFields = true;
        try
        {
            // A customer-supplied line loses its stock link and cost. Any other source resets the
            // quantity received from the customer.
            if (material.Source == "Заказчик")
            {
                material.SelectedMaterial = null;
                material.SkladItemId = null;
                material.UnitCost = 0;
            }
            else material.CustomerReceivedQuantity = 0;
            // Purchase inputs survive only for "Закупка под заказ". Switching to "Исполнитель",
            // for example, zeroes both of them and also CustomerReceivedQuantity.
            if (material.Source != "Закупка под заказ") { material.PurchaseQuantityInput = 0; material.PurchaseCostInput = 0; }
            RefreshTemplateCard(picker, material);
        }
        finally { _updatingDependentFields = false; }
    }

    private void UseNewMaterialButton_Clicked(object sender, EventArgs e)
    {
        // Resets the line to a blank material with category "Иное", unit "шт." and zero cost. A
        // line sourced from "Исполнитель" is moved to "Закупка под заказ", since it no longer
        // points to a stock item.
        if (sender is not Button { CommandParameter: ManufacturingOrderMaterialModel material } button) return;
        _updatingDependentFields = true;
        try
        {
            material.SelectedMaterial = null;
            material.SkladItemId = null;
            material.Name = string.Empty;
            material.Category = "Иное";
            material.UnitName = "шт.";
            material.UnitCost = 0;
            if (material.Source == "Исполнитель") material.Source = "Закупка под заказ";
            RefreshTemplateCard(button, material);
        }
        finally { _updatingDependentFields = false; }
    }

    /// <summary>
    /// Runs after the event that asked for it: rebinding a picker inside its own change event never
    /// ends. The flag keeps the pickers' handlers from treating the rebinding as user edits.
    /// </summary>
    private void RefreshTemplateCard(Element source, object bindingContext) => Dispatcher.Dispatch(() =>
    {
        Border? card = null;
        // The walk stops at the first ancestor bound to something else. The card kept is therefore
        // the outermost Border still bound to this line, not the page.
        for (var item = source; item is not null && ReferenceEquals(item.BindingContext, bindingContext); item = item.Parent)
            if (item is Border border) card = border;
        if (card is null) return;
        _updatingDependentFields = true;
        // Setting the context to null and then back forces every binding in the card to
        // re-evaluate, including picker item sources.
        try { card.BindingContext = null; card.BindingContext = bindingContext; }
        finally { _updatingDependentFields = false; }
    });

    /// <summary>
    /// Adds a line, then rebinds the whole page so the lists show it, and updates the line
    /// counters.
    /// </summary>
    private void AddProductButton_Clicked(object sender, EventArgs e) { _order.Items.Add(NewProductLine()); RebindLists(); RefreshLineCounters(); }

    private async void RemoveProductButton_Clicked(object sender, EventArgs e)
    {
        // Lines can be removed only in the two early statuses; in any other status the click is
        // ignored without a message.
        if (_order.Status is not ("Черновик" or "На согласовании")) return;
        // With a single line left, removal is refused, so an order always keeps at least one
        // product line.
        if (_order.Items.Count <= 1) { await DisplayAlertAsync("Продукция", "В заказе должна остаться хотя бы одна позиция продукции.", "ОК"); return; }
        if (sender is Button { CommandParameter: ManufacturingOrderItemModel item })
        { _order.Items.Remove(item); RebindLists(); RefreshLineCounters(); }
    }

    private void AddMaterialButton_Clicked(object sender, EventArgs e) { _order.Materials.Add(NewMaterialLine()); RebindLists(); RefreshLineCounters(); }

    private async void RemoveMaterialButton_Clicked(object sender, EventArgs e)
    {
        if (_order.Status is not ("Черновик" or "На согласовании")) return;
        // As with products, the last material line cannot be removed.
        if (_order.Materials.Count <= 1) { await DisplayAlertAsync("Материалы", "В заказе должен остаться хотя бы один материал.", "ОК"); return; }
        if (sender is Button { CommandParameter: ManufacturingOrderMaterialModel material })
        { _order.Materials.Remove(material); RebindLists(); RefreshLineCounters(); }
    }

    private void RebindLists()
    {
        _updatingDependentFields = true;
        // Rebinds the whole page at once, unlike RefreshTemplateCard, and holds the flag so the
        // pickers' handlers skip the values restored during rebinding.
        try { BindingContext = null; BindingContext = _order; }
        finally { _updatingDependentFields = false; }
    }

    private async void SaveButton_Clicked(object sender, EventArgs e) => await ExecuteAsync("save");

    private async void NextActionButton_Clicked(object sender, EventArgs e)
    {
        // Each status maps to the next workflow step. Other statuses, such as "Выполнен" and
        // "Отменён", have no next step, and the click does nothing.
        var action = _order.Status switch
        {
            "Черновик" => "submit",
            "На согласовании" => "approve",
            "Согласован" => "start",
            "В производстве" => "post-production",
            "Готов к передаче" => "complete",
            _ => string.Empty
        };
        if (string.IsNullOrWhiteSpace(action)) return;
        // "submit" has no message, so it is sent without confirmation. Every other step asks first
        // and stops if the user cancels.
        var message = action switch
        {
            "approve" => "Согласовать заказ и зарезервировать материалы?",
            "start" => "Запустить производство по согласованному заказу?",
            "post-production" => "Зарегистрировать фактический расход и выпуск? После этого данные попадут в складской учёт.",
            "complete" => "Завершить заказ, списать готовую продукцию и зарегистрировать продажу?",
            _ => null
        };
        if (message is not null && !await DisplayAlertAsync("Подтверждение", message, "Продолжить", "Отмена")) return;
        await ExecuteAsync(action);
    }

    private async void CancelOrderButton_Clicked(object sender, EventArgs e)
    {
        // The prompt allows up to 500 characters. Cancelling or entering only whitespace aborts
        // before anything is sent, and the stored reason is trimmed.
        var reason = await DisplayPromptAsync("Отмена заказа", "Укажите причину. Неиспользованный резерв будет возвращён на склад.", "Отменить заказ", "Назад", "Причина отмены", 500, initialValue: string.Empty);
        if (string.IsNullOrWhiteSpace(reason)) return;
        _order.CancellationReason = reason.Trim();
        await ExecuteAsync("cancel");
    }

    private async Task ExecuteAsync(string action, ManufacturingOrderMaterialModel? purchaseMaterial = null)
    {
        // Returns at once while another operation holds the busy state, so a double tap sends only
        // one request.
        if (_busy) return;
        SetBusy(true);
        try
        {
            // BuildRequest throws when no counterparty is selected; the catch below shows that
            // message as an error alert.
            var request = BuildRequest(action);
            // Only the purchase action passes a material, which adds the line id and the quantity
            // and total cost entered for it.
            if (purchaseMaterial is not null)
            {
                request.PurchaseMaterialId = purchaseMaterial.Id;
                request.PurchaseQuantity = purchaseMaterial.PurchaseQuantityInput;
                request.PurchaseTotalCost = purchaseMaterial.PurchaseCostInput;
            }
            var result = await _api.SaveManufacturingOrderAsync(request);
            await DisplayAlertAsync(result.Success ? "Готово" : "Проверьте данные", result.Message, "ОК");
            if (!result.Success) return;
            // When the server returns no id, the current id is used. A new order with neither id
            // ends with savedId 0 and is not reloaded.
            var savedId = result.OrderId ?? _order.Id;
            // The B2B draft is linked only when both ids are positive. The draft id is cleared
            // after a successful link so later saves do not link it again.
            if (_b2bDraftId is > 0 && savedId > 0)
                try
                {
                    await _api.GrowthWriteAsync($"site-growth-admin/b2b/drafts/{_b2bDraftId.Value}/link", new { orderId = savedId }, false);
                    _b2bDraftId = null;
                }
                catch (Exception linkException)
                {
                    // A failed link does not undo the save; the alert is shown and the order is
                    // still reloaded below.
                    await DisplayAlertAsync("Заказ сохранён", "Связь с B2B-черновиком не обновлена, не создавайте заказ повторно: " + linkException.Message, "ОК");
                }
            if (savedId > 0)
            {
                OrderId = savedId.ToString();
                // Clearing `_loaded` before the reload makes the change handlers that check it
                // ignore values set while the page is refilled.
                _loaded = false;
                SetBusy(false);
                await LoadAsync(savedId);
            }
        }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка", ex.Message, "ОК"); }
        finally { SetBusy(false); }
    }

    private SaveManufacturingOrderModel BuildRequest(string action)
    {
        // A counterparty is the only control value that is required; a missing one stops the
        // action before any request is made.
        if (CounterpartyPicker.SelectedItem is not ManufacturingCounterpartyModel customer)
            throw new InvalidOperationException("Выберите контрагента с действующим договором.");
        var deliveryType = DeliveryTypePicker.SelectedItem?.ToString() ?? "Самовывоз";
        var usesCarrier = UsesExternalCarrier(deliveryType);
        // Combines `_order` fields with values read directly from the pickers. Missing dates
        // default relative to today: if today is day 1, completion defaults to day 15 and transfer
        // to day 16. Id is sent as null for an unsaved order (Id of 0 or less). Mode is empty when
        // "UserMode" has no stored preference.
        return new SaveManufacturingOrderModel
        {
            Id = _order.Id > 0 ? _order.Id : null,
            Mode = Preferences.Get("UserMode", string.Empty),
            Action = action,
            CounterpartyId = customer.Id,
            SpecificationNumber = _order.SpecificationNumber,
            SpecificationDate = DateOnly.FromDateTime(SpecificationDatePicker.Date ?? DateTime.Today),
            TechnicalAssignmentNumber = _order.TechnicalAssignmentNumber,
            TechnicalAssignmentDate = DateOnly.FromDateTime(TechnicalDatePicker.Date ?? DateTime.Today),
            TechnicalAssignmentRevision = _order.TechnicalAssignmentRevision,
            PlannedStartDate = DateOnly.FromDateTime(StartDatePicker.Date ?? DateTime.Today),
            PlannedCompletionDate = DateOnly.FromDateTime(CompletionDatePicker.Date ?? DateTime.Today.AddDays(14)),
            PlannedTransferDate = DateOnly.FromDateTime(TransferDatePicker.Date ?? DateTime.Today.AddDays(15)),
            LaunchConditions = _order.LaunchConditions,
            DeliveryType = deliveryType,
            DeliveryAddress = _order.DeliveryAddress,
            Carrier = usesCarrier ? _order.Carrier : null,
            CarrierPaymentTerms = usesCarrier ? _order.CarrierPaymentTerms : null,
            RecipientContact = _order.RecipientContact,
            PaymentType = PaymentTypePicker.SelectedItem?.ToString() ?? "Перевод",
            PrepaymentPercent = _order.PrepaymentPercent,
            PaidAmount = _order.PaidAmount,
            LaborHours = _order.LaborHours,
            LaborRate = _order.LaborRate,
            PackagingCost = _order.PackagingCost,
            ExternalServicesCost = _order.ExternalServicesCost,
            OtherCost = _order.OtherCost,
            OverheadPercent = _order.OverheadPercent,
            ProfitPercent = _order.ProfitPercent,
            Comment = _order.Comment,
            CancellationReason = _order.CancellationReason,
            Items = _order.Items,
            Materials = _order.Materials
        };
    }

    /// <summary>
    /// A purchase needs a saved order and a saved line (both ids positive), the source "Закупка под
    /// заказ", a positive quantity and cost, and confirmation. Each failed check shows its own
    /// message.
    /// </summary>
    private async void PurchaseMaterialButton_Clicked(object sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: ManufacturingOrderMaterialModel material }) return;
        if (_order.Id <= 0 || material.Id <= 0) { await DisplayAlertAsync("Сначала сохраните", "Сохраните заказ, затем зарегистрируйте закупку.", "ОК"); return; }
        if (material.Source != "Закупка под заказ") { await DisplayAlertAsync("Проверьте источник", "Для этой строки выберите «Закупка под заказ».", "ОК"); return; }
        if (material.PurchaseQuantityInput <= 0 || material.PurchaseCostInput <= 0) { await DisplayAlertAsync("Проверьте данные", "Укажите количество и полную стоимость закупки.", "ОК"); return; }
        if (!await DisplayAlertAsync("Регистрация закупки", "Материал будет добавлен на склад, а сумма — в расходы категории «Закупки». Продолжить?", "Внести", "Отмена")) return;
        await ExecuteAsync("purchase", material);
    }

    private async void DownloadDocumentButton_Clicked(object sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: string kind }) await DownloadAndOpenDocumentAsync(kind, false);
    }

    private async void DownloadSignedDocumentButton_Clicked(object sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: string kind }) await DownloadAndOpenDocumentAsync(kind, true);
    }

    /// <summary>
    /// Each download is written to a new folder named with a fresh Guid, under the cache path for
    /// the order id formatted with the invariant culture, so files with the same name never
    /// overwrite each other. If the file cannot be opened, it stays saved and the user is told so.
    /// </summary>
    private async Task DownloadAndOpenDocumentAsync(string kind, bool signed)
    {
        if (_order.Id <= 0 || _busy) return;
        SetBusy(true);
        try
        {
            var file = await _api.DownloadManufacturingDocumentAsync(Preferences.Get("UserMode", string.Empty), _order.Id, kind, signed);
            var directory = Path.Combine(FileSystem.CacheDirectory, "Manufacturing", _order.Id.ToString(CultureInfo.InvariantCulture), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, SafePdfName(file.FileName));
            await File.WriteAllBytesAsync(path, file.Bytes);
            if (!await Launcher.Default.OpenAsync(new OpenFileRequest("Документ заказа", new ReadOnlyFile(path))))
                await DisplayAlertAsync("Документ получен", "PDF сохранён, но открыть его не удалось.", "ОК");
        }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка документа", ex.Message, "ОК"); }
        finally { SetBusy(false); }
    }

    private async void UploadDocumentButton_Clicked(object sender, EventArgs e)
    {
        // Returns without a message for an unsaved order or while busy. The busy state is set only
        // after a file is chosen, so cancelling the picker (null result) leaves the page
        // untouched.
        if (sender is not Button { CommandParameter: string kind } || _order.Id <= 0 || _busy) return;
        FileResult? selected = null;
        try { selected = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Выберите подписанный PDF", FileTypes = PdfFileTypes }); }
        catch (Exception ex) { await DisplayAlertAsync("Не удалось выбрать файл", ex.Message, "ОК"); return; }
        if (selected is null) return;
        SetBusy(true);
        try
        {
            var result = await _api.UploadManufacturingDocumentAsync(Preferences.Get("UserMode", string.Empty), _order.Id, kind, selected);
            await DisplayAlertAsync(result.Success ? "Готово" : "Ошибка", result.Message, "ОК");
            if (!result.Success) return;
            // After a successful upload, the order is reloaded with `_loaded` cleared, as in
            // ExecuteAsync, so the page shows the new document state.
            _loaded = false; SetBusy(false);
            await LoadAsync(_order.Id);
        }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка загрузки", ex.Message, "ОК"); }
        finally { SetBusy(false); }
    }

    private async void BackButton_Clicked(object sender, EventArgs e) => await Shell.Current.GoToAsync("..");

    /// <summary>
    /// Keeps the flag and the overlay in step, so the overlay is visible exactly while operations
    /// are blocked.
    /// </summary>
    private void SetBusy(bool value) { _busy = value; BusyLayer.IsVisible = value; }

    /// <summary>
    /// Returns a hex color string for each known status. Unknown statuses get the same color as
    /// "Черновик".
    /// </summary>
    private static string StatusColor(string status) => status switch
    {
        "Черновик" => "#DCE0E5", "На согласовании" => "#F6DA72", "Согласован" => "#E6F6F8",
        "В производстве" => "#B7DDF7", "Готов к передаче" => "#D8C8F2", "Выполнен" => "#A9DDB7",
        "Отменён" => "#F39A8E", _ => "#DCE0E5"
    };

    private static string SafePdfName(string? fileName)
    {
        // Backslashes are turned into '/' so that GetFileName strips directory parts on any
        // platform, and a null name becomes "Документ.pdf". For example, "docs\act" becomes "act",
        // then "act.pdf".
        var result = Path.GetFileName((fileName ?? "Документ.pdf").Replace('\\', '/'));
        foreach (var invalid in Path.GetInvalidFileNameChars()) result = result.Replace(invalid, '_');
        return result.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? result : result + ".pdf";
    }
}
