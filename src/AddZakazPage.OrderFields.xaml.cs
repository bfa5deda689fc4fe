/*
 * Loads an existing order into the order-editing page and runs the page's field logic for order
 * type, warehouse, counterparty, delivery, CDEK pickup selection, status and product search.
 * ApplyOrderAsync holds _isInitializing while it fills the controls. The selection handlers check
 * that flag and skip prompts or resets, so values set from code don't clear data. Refused type or
 * warehouse changes are rolled back under the same flag. CDEK city search, point loading and quote
 * preview run one after another, and each drops stale replies by comparing saved codes or
 * cancellation sources. Product search waits 350 ms after typing stops and shows at most 20
 * results.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class AddZakazPage : ContentPage
{
	/// <summary>
	/// Fills every control from the loaded order, then sets visibility and enablement. The flag is
	/// cleared in finally, so handlers work normally again even if something throws.
	/// </summary>
	private async Task ApplyOrderAsync(OrderDetailsModel order)
	{
		_isInitializing = true;
		try
		{
			// Manual CDEK ordering is allowed only for orders whose source is "Приложение". The
			// flag feeds IsNewCdekSelection and the visibility of the CDEK section.
			_cdekAllowManualOrder = order.OrderSource == "Приложение";
			PageTitleLabel.Text = string.IsNullOrWhiteSpace(order.ExternalOrderId)
				? order.OrderNumber
				: order.ExternalOrderId;
			PageSubtitleLabel.Text = $"Создан {order.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm} · {order.WarehouseName}";
			SourceBadge.IsVisible = true;
			SourceLabel.Text = string.IsNullOrWhiteSpace(order.OrderSource) ? "Приложение" : order.OrderSource;

			OrderTypePicker.SelectedItem = order.OrderType;
			_currentOrderType = order.OrderType;
			ConfigureStatusPicker(order.Status);

			// When the order's warehouse is not in the loaded list, a model built from the order's
			// id and name is added, so the picker has an item to select.
			var warehouse = _warehouses.FirstOrDefault(item => item.Id == order.WarehouseId);
			if (warehouse is null)
			{
				warehouse = new OrderWarehouseModel { Id = order.WarehouseId, Name = order.WarehouseName };
				_warehouses.Add(warehouse);
			}
			WarehousePicker.SelectedItem = warehouse;
			_selectedWarehouseId = order.WarehouseId;
			ProductSearchEntry.IsEnabled = true;

			ClientNameEntry.Text = order.ClientName;
			PhoneEntry.Text = order.Phone;
			EmailEntry.Text = order.Email;
			PaymentTypePicker.SelectedItem = order.PaymentType;
			PaidAmountEntry.Text = order.PaidAmount.ToString();
			DeliveryTypePicker.SelectedItem = order.DeliveryType;
			DeliveryAddressEntry.Text = order.DeliveryAddress;
			// The date is assigned only when the order has one; otherwise the picker keeps
			// whatever date it held before.
			PlannedDateSwitch.IsToggled = order.PlannedDeliveryDate is not null;
			if (order.PlannedDeliveryDate is not null)
				PlannedDatePicker.Date = order.PlannedDeliveryDate.Value.ToDateTime(TimeOnly.MinValue);
			DiscountEntry.Text = order.DiscountPercent.ToString();
			_loadedBonusDiscount = order.BonusDiscount;
			DeliveryCostEntry.Text = order.DeliveryCost.ToString();
			CommentEditor.Text = order.Comment;
			CancellationReasonEditor.Text = order.CancellationReason;

			// Counterparties must be loaded before selecting, because SelectedItem has to be an
			// item of _counterparties. If no item has a matching Id, the selection becomes null.
			CounterpartySection.IsVisible = order.OrderType != "Частный";
			if (CounterpartySection.IsVisible)
			{
				await LoadCounterpartiesAsync(order.OrderType);
				CounterpartyPicker.SelectedItem = _counterparties.FirstOrDefault(item =>
					item.Id == order.CounterpartyId);
			}

			OrderItems.Clear();
			// When stock is already reserved for this order, the order's own quantity is added
			// back to the available stock, and Max keeps the result at or above the ordered
			// quantity. For example, with quantity 3 and available 5 while reserved, max(3, 8)
			// gives 8; with quantity 3 and available 1 while not reserved, max(3, 1) gives 3.
			var stockAlreadyReserved = order.StockState == "Зарезервирован";
			foreach (var item in order.Items)
			{
				var draftItem = new OrderDraftItemModel
				{
					ProductId = item.ProductId,
					Name = item.ProductName,
					Articul = item.Articul,
					AvailableStock = Math.Max(item.Quantity, item.AvailableStock + (stockAlreadyReserved ? item.Quantity : 0)),
					CatalogPrice = item.CatalogPrice,
					UnitName = item.UnitName,
					Quantity = item.Quantity,
					UnitPrice = item.UnitPrice,
					Specification = item.Specification
				};
				SubscribeItem(draftItem);
				OrderItems.Add(draftItem);
			}

			// A cancelled order is treated as read-only even when the server flag is false. The
			// banner and the clear button follow only the server flag, so such an order hides Save
			// but still shows the clear button.
			_isReadOnly = order.IsReadOnly || order.Status == "Отменён";
			OrderBonusSection.IsVisible = false;
			OrderBonusPointsEntry.Text = "0";
			StatusSection.IsVisible = !_isReadOnly;
			ReadOnlyBanner.IsVisible = order.IsReadOnly;
			SaveButton.IsVisible = !_isReadOnly;
			ClearButton.IsVisible = !order.IsReadOnly;
			ClearButton.Text = "Отменить изменения";
			SupplyDocumentsCard.IsVisible = order.OrderType == "Поставка" && order.Status != "Отменён";
			// Counterparty, products, discount and delivery cost stay editable only while the
			// status is "Создан" or "В сборке". The other fields depend on read-only alone.
			var commercialDataLocked = order.Status is not ("Создан" or "В сборке");

			OrderTypePicker.IsEnabled = false;
			WarehousePicker.IsEnabled = false;
			CounterpartyPicker.IsEnabled = !commercialDataLocked && !_isReadOnly;
			ProductCard.IsEnabled = !commercialDataLocked && !_isReadOnly;
			DiscountEntry.IsEnabled = !commercialDataLocked && !_isReadOnly;
			DeliveryCostEntry.IsEnabled = !commercialDataLocked && !_isReadOnly;
			ClientNameEntry.IsEnabled = !_isReadOnly;
			PrivateCustomerSearchEntry.IsEnabled = !_isReadOnly;
			PhoneEntry.IsEnabled = !_isReadOnly;
			EmailEntry.IsEnabled = !_isReadOnly;
			DeliveryTypePicker.IsEnabled = !_isReadOnly;
			DeliveryAddressEntry.IsEnabled = !_isReadOnly;
			PlannedDateSwitch.IsEnabled = !_isReadOnly;
			// The date picker is enabled only when the switch is on.
			PlannedDatePicker.IsEnabled = !_isReadOnly && PlannedDateSwitch.IsToggled;
			PaymentTypePicker.IsEnabled = !_isReadOnly;
			PaidAmountEntry.IsEnabled = !_isReadOnly;
			CommentEditor.IsEnabled = !_isReadOnly;
			CancellationSection.IsVisible = order.Status == "Отменён";
			RefreshSummary();
		}
		finally
		{
			_isInitializing = false;
		}
	}

	/// <summary>
	/// Each status offers itself, the later statuses and "Отменён", so the choice can only move
	/// forward. "Отменён" offers only itself, and any other value, including "Создан", gets the
	/// full list. For example, "В доставке" yields three options.
	/// </summary>
	private void ConfigureStatusPicker(string currentStatus)
	{
		string[] available = currentStatus switch
		{
			"Выполнен" => ["Выполнен", "Отменён"],
			"Отменён" => ["Отменён"],
			"В доставке" => ["В доставке", "Выполнен", "Отменён"],
			"В сборке" => ["В сборке", "В доставке", "Выполнен", "Отменён"],
			_ => ["Создан", "В сборке", "В доставке", "Выполнен", "Отменён"]
		};
		// ItemsSource is set first so that currentStatus can be found in the new list.
		StatusPicker.ItemsSource = available;
		StatusPicker.SelectedItem = currentStatus;
	}

	private async void OrderTypePicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		// The handler does nothing during initialization or when the selection is not a string.
		if (_isInitializing || OrderTypePicker.SelectedItem is not string newType)
			return;

		// The prompt appears only for a real change while items exist. On refusal, the old type is
		// restored with _isInitializing set, so the re-raised event returns at once.
		if (_currentOrderType != newType && OrderItems.Count > 0)
		{
			if (!await DisplayAlertAsync("Сменить тип заказа?", "Добавленные позиции будут очищены.", "Сменить", "Оставить"))
			{
				_isInitializing = true;
				OrderTypePicker.SelectedItem = _currentOrderType;
				_isInitializing = false;
				return;
			}

			ClearItems();
		}

		_currentOrderType = newType;
		// The private-customer section shows only for "Частный" orders in the "work" user mode.
		PrivateCustomerSection.IsVisible = newType == "Частный" &&
			Preferences.Get("UserMode", string.Empty) == "work";
		if (newType != "Частный")
		{
			// Leaving the private type cancels the pending customer search and clears the chosen
			// customer, the results and the bonus points. _isSelectingPrivateCustomer stays true
			// while this happens.
			_customerSearchCancellation?.Cancel();
			_isSelectingPrivateCustomer = true;
			PrivateCustomerPicker.SelectedItem = null;
			PrivateCustomerSearchEntry.Text = string.Empty;
			PrivateCustomerResults.Clear();
			PrivateCustomerResultsBorder.IsVisible = false;
			_isSelectingPrivateCustomer = false;
			OrderBonusPointsEntry.Text = "0";
		}
		await ConfigureOrderTypeAsync(newType);
	}

	/// <summary>
	/// Private orders have no counterparty list; other types reload it. Product search is reset in
	/// both cases, since the product query depends on the order type.
	/// </summary>
	private async Task ConfigureOrderTypeAsync(string orderType)
	{
		var isPrivate = orderType == "Частный";
		CounterpartySection.IsVisible = !isPrivate;
		if (isPrivate)
		{
			_counterparties.Clear();
			CounterpartyPicker.SelectedItem = null;
		}
		else
		{
			await LoadCounterpartiesAsync(orderType);
		}

		ProductResults.Clear();
		ProductResultsCard.IsVisible = false;
		ProductSearchEntry.Text = string.Empty;
		ProductsHintLabel.Text = "Найдите товар основного склада";
	}

	private async Task LoadCounterpartiesAsync(string orderType)
	{
		var userMode = Preferences.Get("UserMode", string.Empty);
		// Without a UserMode preference, nothing is loaded.
		if (string.IsNullOrWhiteSpace(userMode))
			return;

		try
		{
			var counterparties = await _apiServices.GetOrderCounterpartiesAsync(userMode, orderType);
			// The list is cleared only after a successful fetch, so on error it keeps its previous
			// contents.
			_counterparties.Clear();
			foreach (var counterparty in counterparties)
				_counterparties.Add(counterparty);
		}
		catch (Exception ex)
		{
			await DisplayAlertAsync("Договоры не загружены", ex.Message, "ОК");
		}
	}

	private void CounterpartyPicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		// Copies the counterparty's contacts over the client fields. This is skipped during
		// initialization so the loaded order's values stay.
		if (_isInitializing || CounterpartyPicker.SelectedItem is not OrderCounterpartyModel counterparty)
			return;

		ClientNameEntry.Text = counterparty.Name;
		PhoneEntry.Text = counterparty.Phone;
		EmailEntry.Text = counterparty.Email;
	}

	private async void WarehousePicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (_isInitializing)
			return;

		var warehouse = WarehousePicker.SelectedItem as OrderWarehouseModel;
		var newId = warehouse?.Id;
		// The prompt appears only when a warehouse was already chosen, the id differs and items
		// exist, so the first selection never prompts. On refusal, the previous warehouse is found
		// by id and reselected.
		if (_selectedWarehouseId is not null && newId != _selectedWarehouseId && OrderItems.Count > 0)
		{
			if (!await DisplayAlertAsync("Сменить склад?", "Добавленные позиции относятся к прежнему складу и будут очищены.", "Сменить", "Оставить"))
			{
				_isInitializing = true;
				WarehousePicker.SelectedItem = _warehouses.FirstOrDefault(item => item.Id == _selectedWarehouseId);
				_isInitializing = false;
				return;
			}

			ClearItems();
		}

		_selectedWarehouseId = newId;
		ProductResults.Clear();
		ProductResultsCard.IsVisible = false;
		ProductSearchEntry.Text = string.Empty;
		// Product search is possible only while a warehouse is selected.
		ProductSearchEntry.IsEnabled = newId.HasValue;
	}

	/// <summary>
	/// True only for a new CDEK shipment: manual ordering allowed, page editable, no existing
	/// shipment, delivery by transport company and carrier "СДЭК".
	/// </summary>
	private bool IsNewCdekSelection()
	{
		return _cdekAllowManualOrder &&
			!_isReadOnly &&
			_cdekExistingShipment is null &&
			DeliveryTypePicker.SelectedItem?.ToString() == "Транспортная компания" &&
			TransportCompanyPicker.SelectedItem?.ToString() == "СДЭК";
	}

	/// <summary>
	/// Visibility updates run during initialization too, so a loaded order shows the right
	/// sections; only the reset is skipped then. The address is hidden only for self-pickup.
	/// </summary>
	private void DeliveryTypePicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		var transport = DeliveryTypePicker.SelectedItem?.ToString() == "Транспортная компания";
		TransportCdekSection.IsVisible = transport && _cdekAllowManualOrder;
		DeliveryAddressSection.IsVisible = DeliveryTypePicker.SelectedItem?.ToString() != "Самовывоз";
		CdekChooser.IsVisible = transport && TransportCompanyPicker.SelectedItem?.ToString() == "СДЭК";
		if (!transport && !_isInitializing && _cdekExistingShipment is null)
			ResetCdekSelection();
	}

	private void TransportCompanyPicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		CdekChooser.IsVisible = DeliveryTypePicker.SelectedItem?.ToString() == "Транспортная компания" &&
			TransportCompanyPicker.SelectedItem?.ToString() == "СДЭК";
		// Any carrier change drops the chosen city, point and quote, except during the city
		// picker's own updates, initialization, or when a shipment exists.
		if (!_cdekSelecting && !_isInitializing && _cdekExistingShipment is null)
			ResetCdekSelection();
	}

	/// <summary>
	/// Cancels any pending city search and clears codes and quote. _cdekLastAutoCharge is kept, so
	/// the next preview can still tell whether the cost field holds an automatic value.
	/// </summary>
	private void ResetCdekSelection()
	{
		_cdekCitySearchCancellation?.Cancel();
		_cdekLastQuote = null;
		_cdekCityCode = 0;
		_cdekPointCode = "";
		CdekPointPicker.ItemsSource = null;
		CdekCityPicker.ItemsSource = null;
		CdekCityResultsBorder.IsVisible = false;
		CdekQuoteStatus.Text = "Выберите город и ПВЗ. Стоимость рассчитывается автоматически.";
	}

	private async void CdekCitySearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
	{
		// The _cdekSelecting check stops the city picker's write of the city name into this entry
		// from starting a new search.
		if (_cdekSelecting || _isInitializing || _cdekExistingShipment is not null ||
			TransportCompanyPicker.SelectedItem?.ToString() != "СДЭК")
			return;

		// Every edit invalidates the chosen city and point; fewer than 2 characters starts no
		// search.
		ResetCdekSelection();
		var term = e.NewTextValue?.Trim() ?? "";
		if (term.Length < 2)
			return;

		// The old source was already cancelled by the reset. The new one is stored so the next
		// edit cancels this search.
		_cdekCitySearchCancellation?.Dispose();
		var cancellation = new CancellationTokenSource();
		_cdekCitySearchCancellation = cancellation;
		try
		{
			// The 350 ms delay is cancelled by newer input. The city lookup itself takes no token,
			// so cancellation is checked after it returns to drop stale results.
			await Task.Delay(350, cancellation.Token);
			CdekCityLoading.IsRunning = CdekCityLoading.IsVisible = true;
			var cities = await _apiServices.FindTransportCdekCitiesAsync(term);
			if (cancellation.IsCancellationRequested)
				return;

			// The flag is held while the list is replaced, so the city picker's handler ignores
			// the cleared selection.
			_cdekSelecting = true;
			CdekCityPicker.ItemsSource = cities;
			CdekCityPicker.SelectedItem = null;
			CdekCityResultsBorder.IsVisible = cities.Count > 0;
			_cdekSelecting = false;
			CdekQuoteStatus.Text = cities.Count == 0
				? "Город не найден."
				: "Выберите нужный город из списка.";
		}
		catch (OperationCanceledException)
		{
			// The search was replaced by a newer input or selection.
		}
		catch (Exception ex)
		{
			if (!cancellation.IsCancellationRequested)
				CdekQuoteStatus.Text = ex.Message;
		}
		finally
		{
			// Only the still-current search hides the spinner, so a stale one can't hide a newer
			// search's spinner.
			if (ReferenceEquals(_cdekCitySearchCancellation, cancellation))
				CdekCityLoading.IsRunning = CdekCityLoading.IsVisible = false;
		}
	}

	private async void CdekCityPicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (_cdekSelecting || _cdekExistingShipment is not null ||
			CdekCityPicker.SelectedItem is not CdekCityOption city)
			return;

		// Setting the entry text while _cdekSelecting is true keeps the text handler from
		// resetting and searching again.
		_cdekCitySearchCancellation?.Cancel();
		_cdekCityCode = city.Code;
		_cdekPointCode = "";
		_cdekLastQuote = null;
		_cdekSelecting = true;
		CdekCitySearchEntry.Text = city.Display;
		CdekCityResultsBorder.IsVisible = false;
		CdekPointPicker.ItemsSource = null;
		_cdekSelecting = false;
		CdekQuoteStatus.Text = "Загружаем пункты выдачи…";
		try
		{
			CdekQuoteLoading.IsVisible = CdekQuoteLoading.IsRunning = true;
			var points = await _apiServices.GetTransportCdekPointsAsync(city.Code);
			// If another city was chosen while points were loading, these points are discarded.
			// For example, if city A is picked, then city B, A's late reply is ignored.
			if (_cdekCityCode != city.Code)
				return;

			CdekPointPicker.ItemsSource = points;
			CdekQuoteStatus.Text = points.Count == 0
				? "В городе нет доступных ПВЗ."
				: "Выберите пункт выдачи.";
		}
		catch (Exception ex)
		{
			CdekQuoteStatus.Text = ex.Message;
		}
		finally
		{
			CdekQuoteLoading.IsVisible = CdekQuoteLoading.IsRunning = false;
		}
	}

	private async void CdekPointPicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (_cdekSelecting || _cdekExistingShipment is not null ||
			CdekPointPicker.SelectedItem is not CdekPointOption point)
			return;

		// The point code is stored first because PreviewCdekAsync reads the codes from fields.
		_cdekPointCode = point.Code;
		_cdekLastQuote = null;
		CdekQuoteStatus.Text = "Рассчитываем доставку…";
		await PreviewCdekAsync();
	}

	private async Task<TransportCdekQuoteModel?> PreviewCdekAsync()
	{
		// No request is sent unless this is a new CDEK selection with a positive city code and a
		// non-blank point.
		if (!IsNewCdekSelection() || _cdekCityCode <= 0 || string.IsNullOrWhiteSpace(_cdekPointCode))
			return null;

		// The codes are captured so the reply can be dropped if the user changed the city or point
		// during the request.
		var requestedPoint = _cdekPointCode;
		var requestedCity = _cdekCityCode;
		try
		{
			CdekQuoteLoading.IsVisible = CdekQuoteLoading.IsRunning = true;
			var request = new TransportCdekPreviewModel
			{
				CityCode = requestedCity,
				PointCode = requestedPoint,
				Items = OrderItems.Select(x => new TransportCdekPreviewLineModel
				{
					ProductId = x.ProductId,
					Quantity = x.Quantity,
					UnitPrice = x.UnitPrice
				}).ToList()
			};
			var preview = await _apiServices.PreviewTransportCdekAsync(request);
			if (requestedCity != _cdekCityCode || requestedPoint != _cdekPointCode)
				return null;

			_cdekLastQuote = preview;
			DeliveryAddressEntry.Text = preview.PickupAddress;
			// The cost field is overwritten only if the user has not entered their own value: both
			// are zero, or the field still shows the last automatic charge. For example, with last
			// auto 450 and field 450, a new quote of 520 sets the field to 520. If the user typed
			// 300, it stays 300, while the remembered charge becomes 520.
			var currentCharge = Math.Max(0, ParseInt(DeliveryCostEntry.Text));
			if ((_cdekLastAutoCharge == 0 && currentCharge == 0) || currentCharge == _cdekLastAutoCharge)
				DeliveryCostEntry.Text = preview.DeliveryCost.ToString();
			_cdekLastAutoCharge = preview.DeliveryCost;
			CdekQuoteStatus.Text =
				$"СДЭК: {preview.DeliveryCost:N0} ₽ · {preview.TariffName}. " +
				"Оплата доставки покупателем — в поле «Доставка, ₽»; 0 ₽ означает за счёт магазина.";
			RefreshSummary();
			return preview;
		}
		catch (Exception ex)
		{
			// A failed preview clears the quote so no outdated one remains.
			_cdekLastQuote = null;
			CdekQuoteStatus.Text = "Расчёт не выполнен: " + ex.Message;
			return null;
		}
		finally
		{
			CdekQuoteLoading.IsVisible = CdekQuoteLoading.IsRunning = false;
		}
	}

	private void StatusPicker_SelectedIndexChanged(object? sender, EventArgs e)
	{
		// The reason field is shown only while "Отменён" is selected.
		CancellationSection.IsVisible = StatusPicker.SelectedItem?.ToString() == "Отменён";
	}

	private async void ProductSearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
	{
		// Each keystroke cancels the previous pending search; blank text or initialization just
		// clears the results.
		_productSearchCancellation?.Cancel();
		if (_isInitializing || string.IsNullOrWhiteSpace(e.NewTextValue))
		{
			ProductResults.Clear();
			ProductResultsCard.IsVisible = false;
			return;
		}

		var cancellation = new CancellationTokenSource();
		_productSearchCancellation = cancellation;
		try
		{
			// The token also reaches the request, so newer input cancels a running load, not only
			// the delay.
			await Task.Delay(350, cancellation.Token);
			await LoadProductsAsync(e.NewTextValue, cancellation.Token);
		}
		catch (OperationCanceledException)
		{
			// The newer search is already running.
		}
		finally
		{
			// The field is cleared only if it still holds this source, so a newer search's source
			// is kept. This source is disposed in every case.
			if (ReferenceEquals(_productSearchCancellation, cancellation))
				_productSearchCancellation = null;
			cancellation.Dispose();
		}
	}

	private async void ProductSearchEntry_Completed(object? sender, EventArgs e)
	{
		_productSearchCancellation?.Cancel();
		// Enter runs a search that can't be cancelled, then adds a case-insensitive exact match on
		// barcode, Ozon barcode or article, or else the only result. Otherwise nothing is added.
		await LoadProductsAsync(ProductSearchEntry.Text, CancellationToken.None);
		var search = ProductSearchEntry.Text?.Trim();
		var exact = ProductResults.FirstOrDefault(product =>
			string.Equals(product.Barcode, search, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(product.OzonBarcode, search, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(product.Articul, search, StringComparison.OrdinalIgnoreCase));
		if (exact is not null)
			AddProduct(exact);
		else if (ProductResults.Count == 1)
			AddProduct(ProductResults[0]);
	}

	private async void FindProductButton_Clicked(object? sender, EventArgs e)
	{
		await LoadProductsAsync(ProductSearchEntry.Text, CancellationToken.None);
	}

	private async Task LoadProductsAsync(string? search, CancellationToken cancellationToken)
	{
		// A warehouse and UserMode are required; the order type defaults to "Частный" when none is
		// selected.
		if (WarehousePicker.SelectedItem is not OrderWarehouseModel warehouse)
		{
			ProductsHintLabel.Text = "Сначала выберите основной склад";
			return;
		}

		var userMode = Preferences.Get("UserMode", string.Empty);
		var orderType = OrderTypePicker.SelectedItem?.ToString() ?? "Частный";
		if (string.IsNullOrWhiteSpace(userMode))
			return;

		try
		{
			var products = await _apiServices.GetOrderProductsAsync(userMode, warehouse.Id, orderType, search, cancellationToken);
			ProductResults.Clear();
			// At most the first 20 products are kept, and the hint counts only those.
			foreach (var product in products.Take(20))
				ProductResults.Add(product);

			ProductResultsCard.IsVisible = ProductResults.Count > 0;
			ProductsHintLabel.Text = ProductResults.Count == 0
				? "Подходящие товары не найдены"
				: $"Найдено: {ProductResults.Count}";
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Cancellation by the caller's token is rethrown for the text handler to absorb; any
			// other failure is shown in the hint label.
			throw;
		}
		catch (Exception ex)
		{
			ProductsHintLabel.Text = ex.Message;
		}
	}

	private void AddProductButton_Clicked(object? sender, EventArgs e)
	{
		// Buttons in the results list carry their product in CommandParameter; other senders are
		// ignored.
		if (sender is Button { CommandParameter: OrderProductModel product })
			AddProduct(product);
	}
}
