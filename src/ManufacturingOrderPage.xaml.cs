/*
 * Drives the manufacturing order page from the order's status and the window width. The status
 * decides which order lines, fields and buttons can be edited and what the next-step button says.
 * The content is split into six section cards, and only one is visible at a time, with tab buttons
 * and previous/next paging between them. Size-change handlers rebuild grid rows and columns in
 * code whenever the page or a grid crosses its width threshold. RefreshUiState ends by reapplying
 * the active section, so it can run after any status change without losing the user's place.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class ManufacturingOrderPage : ContentPage
{
    private void InitializeLineLookups()
    {
        // Plan editing uses the same two statuses as editableStatus in RefreshUiState, and fact
        // entry is allowed only in production, so a line never allows both at once.
        var canEdit = _order.Status is "Черновик" or "На согласовании";
        var canFact = _order.Status == "В производстве";

        foreach (var line in _order.Items)
        {
            line.CanEditPlan = canEdit;
            line.CanEnterFact = canFact;
            // FirstOrDefault leaves the selection null when a line's id is not in the loaded list,
            // so a stale id shows an empty picker instead of throwing.
            line.SelectedProduct = Products.FirstOrDefault(item => item.Id == line.ProductId);
            line.SelectedCategory = Categories.FirstOrDefault(item => item.Id == line.CategoryId);
        }

        foreach (var line in _order.Materials)
        {
            line.CanEditPlan = canEdit;
            line.CanEnterFact = canFact;
            line.SelectedMaterial = InventoryMaterials.FirstOrDefault(item => item.Id == line.SkladItemId);
        }
    }

    private ManufacturingOrderItemModel NewProductLine()
    {
        // New product lines start editable and default to the first category; with an empty
        // category list SelectedCategory is null and CategoryId falls back to 0.
        return new ManufacturingOrderItemModel
        {
            PlannedQuantity = 1,
            UnitName = "шт.",
            CanEditPlan = true,
            CanEnterFact = false,
            SelectedCategory = Categories.FirstOrDefault(),
            CategoryId = Categories.FirstOrDefault()?.Id ?? 0
        };
    }

    private static ManufacturingOrderMaterialModel NewMaterialLine()
    {
        return new ManufacturingOrderMaterialModel
        {
            Source = "Исполнитель",
            UnitName = "шт.",
            PlannedQuantity = 1,
            CanEditPlan = true,
            CanEnterFact = false
        };
    }

    private void RefreshLineCounters()
    {
        ProductsCountLabel.Text = FormatCount(_order.Items.Count, "позиция", "позиции", "позиций");
        MaterialsCountLabel.Text = FormatCount(_order.Materials.Count, "материал", "материала", "материалов");
    }

    /// <summary>
    /// Chooses the Russian plural form from the last two digits. For example, 21 gives modulo100 21
    /// and modulo10 1, so it takes the singular form. 112 falls in 11–14 and takes the "many" form,
    /// 23 takes the "few" form, and 0 or 5 take "many".
    /// </summary>
    private static string FormatCount(int count, string one, string few, string many)
    {
        var modulo100 = count % 100;
        var modulo10 = count % 10;
        // The 11–14 check must come first, otherwise 11 would match modulo10 == 1 and take the
        // singular form.
        var word = modulo100 is >= 11 and <= 14 ? many
            : modulo10 == 1 ? one
            : modulo10 is >= 2 and <= 4 ? few
            : many;
        return $"{count} {word}";
    }

    private void RefreshUiState()
    {
        // An Id of zero or less marks an order that has not been saved yet, and the same test
        // drives the documents card and the cancel button below.
        PageTitleLabel.Text = _order.Id > 0 ? _order.Number : "Новый заказ";
        PageSubtitleLabel.Text = _order.Id > 0
            ? "Контрактное производство · данные сохраняются без закрытия страницы"
            : "Новый заказ контрактного производства";
        StatusLabel.Text = _order.Status;
        StatusBadge.BackgroundColor = Color.FromArgb(StatusColor(_order.Status));

        var editableStatus = _order.Status is "Черновик" or "На согласовании";
        // The two terminal statuses freeze almost everything. Payment type, comment and paid
        // amount stay editable in every non-terminal status, even after plan editing has closed.
        var nonTerminal = _order.Status is not ("Выполнен" or "Отменён");
        CounterpartyPicker.IsEnabled = editableStatus;
        SpecificationDatePicker.IsEnabled = editableStatus;
        TechnicalDatePicker.IsEnabled = editableStatus;
        StartDatePicker.IsEnabled = editableStatus;
        CompletionDatePicker.IsEnabled = editableStatus;
        TransferDatePicker.IsEnabled = editableStatus;
        DeliveryTypePicker.IsEnabled = editableStatus;
        // The document numbers grid stays enabled in every status, unlike the date, schedule and
        // delivery grids next to it.
        DocumentNumbersGrid.IsEnabled = true;
        DocumentDatesGrid.IsEnabled = editableStatus;
        ScheduleGrid.IsEnabled = editableStatus;
        DeliveryGrid.IsEnabled = editableStatus;
        RecipientContainer.IsEnabled = editableStatus;
        LaunchConditionsEditor.IsEnabled = editableStatus;
        AddProductButton.IsVisible = editableStatus;
        AddMaterialButton.IsVisible = editableStatus;
        PaymentTypeContainer.IsEnabled = nonTerminal;
        CommentEditor.IsReadOnly = !nonTerminal;
        LaborHoursEntry.IsReadOnly = !editableStatus;
        LaborRateEntry.IsReadOnly = !editableStatus;
        PackagingCostEntry.IsReadOnly = !editableStatus;
        ExternalServicesCostEntry.IsReadOnly = !editableStatus;
        OtherCostEntry.IsReadOnly = !editableStatus;
        OverheadPercentEntry.IsReadOnly = !editableStatus;
        ProfitPercentEntry.IsReadOnly = !editableStatus;
        PrepaymentPercentEntry.IsReadOnly = !editableStatus;
        PaidAmountEntry.IsReadOnly = !nonTerminal;
        // The delivery fields follow the status and delivery type; loaded values are kept here.
        ApplyDeliveryFieldState(false);
        // Documents can only be worked with once the order exists, so unsaved orders show a hint
        // in their place.
        DocumentsCard.IsVisible = _order.Id > 0;
        NewOrderDocumentsHint.IsVisible = _order.Id <= 0;
        // The acceptance act can be downloaded or uploaded only after production has been posted.
        ActDownload.IsEnabled = _order.ProductionPosted;
        ActUpload.IsEnabled = _order.ProductionPosted;
        SpecificationSigned.IsEnabled = _order.HasSignedSpecification;
        TechnicalSigned.IsEnabled = _order.HasSignedTechnicalAssignment;
        ActSigned.IsEnabled = _order.HasSignedAcceptanceAct;
        SpecificationSignedLabel.Text = _order.HasSignedSpecification ? "Подписанный PDF загружен" : "Подписанный PDF не загружен";
        TechnicalSignedLabel.Text = _order.HasSignedTechnicalAssignment ? "Подписанный PDF загружен" : "Подписанный PDF не загружен";
        ActSignedLabel.Text = _order.HasSignedAcceptanceAct ? "Подписанный PDF загружен" : "Подписанный PDF не загружен";
        CancelOrderButton.IsVisible = _order.Id > 0 && nonTerminal;
        SaveButton.IsVisible = nonTerminal;
        NextActionButton.IsVisible = nonTerminal;
        // The label names the step after the current status. Any status outside the listed five
        // falls back to a generic label, although the button is hidden anyway in the terminal
        // statuses.
        NextActionButton.Text = _order.Status switch
        {
            "Черновик" => "На согласование",
            "На согласовании" => "Согласовать и резервировать",
            "Согласован" => "Запустить производство",
            "В производстве" => "Зарегистрировать выпуск",
            "Готов к передаче" => "Завершить и создать продажу",
            _ => "Продолжить"
        };

        // Reapplying the current section restores the visibility of the section cards and the
        // pager after the enable and visible flags above change.
        SetActiveSection(_activeSection);
    }

    /// <summary>
    /// A new array is built on each access, so callers read it once into a local. Its order must
    /// match SectionButtons and SectionNames, because all three are indexed by the same section
    /// number.
    /// </summary>
    private IReadOnlyList<View> SectionViews => new View[]
    {
        MainSectionCard,
        TermsSectionCard,
        ProductsSectionCard,
        MaterialsSectionCard,
        CostSectionCard,
        DocumentsSectionCard
    };

    private IReadOnlyList<Button> SectionButtons => new Button[]
    {
        MainSectionButton,
        TermsSectionButton,
        ProductsSectionButton,
        MaterialsSectionButton,
        CostSectionButton,
        DocumentsSectionButton
    };

    /// <summary>
    /// Clamping makes out-of-range requests safe. For example, Previous on section 0 asks for -1
    /// and stays on 0, and a tab parameter of 9 lands on the last section, 5.
    /// </summary>
    private void SetActiveSection(int section)
    {
        var views = SectionViews;
        var buttons = SectionButtons;
        _activeSection = Math.Clamp(section, 0, views.Count - 1);

        for (var index = 0; index < views.Count; index++)
        {
            var isActive = index == _activeSection;
            views[index].IsVisible = isActive;
            buttons[index].BackgroundColor = Color.FromArgb(isActive ? "#F39A8E" : "#EFE9DF");
            buttons[index].FontAttributes = isActive ? FontAttributes.Bold : FontAttributes.None;
        }

        // The hint is one-based, so section index 2 shows as "3 из 6" followed by that section's
        // name.
        SectionHintLabel.Text = $"{_activeSection + 1} из {views.Count} · {SectionNames[_activeSection]}";
        // The pager buttons are hidden at the ends, and the clamp above still covers any call that
        // goes past them.
        PreviousSectionButton.IsVisible = _activeSection > 0;
        NextSectionButton.IsVisible = _activeSection < views.Count - 1;
    }

    private async Task NavigateToSectionAsync(int section)
    {
        SetActiveSection(section);
        // After switching, the page scrolls back to the navigation card so the newly shown section
        // starts in view.
        await MainScroll.ScrollToAsync(SectionNavigationCard, ScrollToPosition.Start, true);
    }

    private async void SectionButton_Clicked(object? sender, EventArgs e)
    {
        // Tab buttons carry their section index as a string CommandParameter, and a missing or
        // non-numeric parameter is silently ignored.
        if (sender is Button button
            && button.CommandParameter is string sectionText
            && int.TryParse(sectionText, out var section))
        {
            await NavigateToSectionAsync(section);
        }
    }

    private async void PreviousSectionButton_Clicked(object? sender, EventArgs e)
    {
        await NavigateToSectionAsync(_activeSection - 1);
    }

    private async void NextSectionButton_Clicked(object? sender, EventArgs e)
    {
        await NavigateToSectionAsync(_activeSection + 1);
    }

    /// <summary>
    /// Width and padding are recomputed on every size change, but the grids are rebuilt only when
    /// the compact flag flips. For example, a width of 700 is compact and gives 700 - 18 = 682,
    /// while 1500 gives 1462 and is capped at 1380.
    /// </summary>
    private void ManufacturingOrderPage_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0) return;
        var compact = Width < 720;
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - (compact ? 18 : 38), 0), 1380);
        PageContainer.Padding = compact ? new Thickness(9, 10, 9, 22) : new Thickness(18);
        // Rebuilding the grid definitions is the costly step, so it is skipped while the layout
        // mode stays the same.
        if (_compactLayout == compact) return;
        _compactLayout = compact;

        ArrangeHeader(compact);
        ArrangeGrid(DocumentNumbersGrid, compact ? 1 : 2);
        ArrangeGrid(DocumentDatesGrid, compact ? 1 : 3);
        ArrangeGrid(ScheduleGrid, compact ? 1 : 3);
        ArrangeGrid(DeliveryGrid, compact ? 1 : 2);
        ArrangeGrid(CarrierGrid, compact ? 1 : 3);
        ArrangeGrid(CostGrid, compact ? 1 : 3);
        ArrangeGrid(TotalsGrid, compact ? 1 : 3);
        ArrangeDocumentGrid(SpecificationDocumentGrid, SpecificationDocumentText, SpecificationDownload, SpecificationUpload, SpecificationSigned, compact);
        ArrangeDocumentGrid(TechnicalDocumentGrid, TechnicalDocumentText, TechnicalDownload, TechnicalUpload, TechnicalSigned, compact);
        ArrangeDocumentGrid(ActDocumentGrid, ActDocumentText, ActDownload, ActUpload, ActSigned, compact);
        ArrangeSectionPager(compact);
        ArrangeActions(compact);

    }

    /// <summary>
    /// Shared by several two-column grids, each judged by its own width against 600 rather than by
    /// the page width.
    /// </summary>
    private void AdaptiveTwoColumnGrid_SizeChanged(object? sender, EventArgs e)
    {
        if (sender is not Grid grid || grid.Width <= 0) return;
        var compact = grid.Width < 600;
        if (!AdaptiveLayoutChanged(grid, compact)) return;
        ArrangeGrid(grid, compact ? 1 : 2);
    }

    /// <summary>
    /// Remembers the last mode for each grid. A grid seen for the first time always counts as
    /// changed, so it is arranged at least once.
    /// </summary>
    private bool AdaptiveLayoutChanged(Grid grid, bool compact)
    {
        if (_adaptiveLayoutStates.TryGetValue(grid, out var isCompact) && isCompact == compact)
        {
            return false;
        }

        _adaptiveLayoutStates[grid] = compact;
        return true;
    }

    /// <summary>
    /// In compact mode the status badge moves below the header text, left aligned. Otherwise it
    /// sits in an auto-width second column, right aligned.
    /// </summary>
    private void ArrangeHeader(bool compact)
    {
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.RowDefinitions.Clear();
        HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        if (compact)
        {
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(HeaderText, 0, 0);
            Place(StatusBadge, 1, 0);
            StatusBadge.HorizontalOptions = LayoutOptions.Start;
        }
        else
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(HeaderText, 0, 0);
            Place(StatusBadge, 0, 1);
            StatusBadge.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>
    /// Reflows every child in its current order, row by row. For example, 5 children in 2 columns
    /// need ceil(2.5) = 3 rows, and child index 3 lands at row 3 / 2 = 1, column 3 % 2 = 1. The
    /// children are captured before the definitions are cleared.
    /// </summary>
    private static void ArrangeGrid(Grid grid, int columns)
    {
        var children = grid.Children.OfType<BindableObject>().ToList();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        for (var row = 0; row < Math.Ceiling(children.Count / (double)columns); row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var index = 0; index < children.Count; index++) Place(children[index], index / columns, index % columns);
    }

    /// <summary>
    /// Compact mode stacks the text and the three buttons in four rows. Wide mode keeps one row
    /// with the text in a star column and the buttons in three auto columns.
    /// </summary>
    private static void ArrangeDocumentGrid(Grid grid, View text, View download, View upload, View signed, bool compact)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        if (compact)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (var row = 0; row < 4; row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(text, 0, 0);
            Place(download, 1, 0);
            Place(upload, 2, 0);
            Place(signed, 3, 0);
            download.HorizontalOptions = LayoutOptions.Fill;
            upload.HorizontalOptions = LayoutOptions.Fill;
            signed.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (var column = 0; column < 3; column++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(text, 0, 0);
            Place(download, 0, 1);
            Place(upload, 0, 2);
            Place(signed, 0, 3);
            download.HorizontalOptions = LayoutOptions.Fill;
            upload.HorizontalOptions = LayoutOptions.Fill;
            signed.HorizontalOptions = LayoutOptions.Fill;
        }
    }

    private void ArrangeSectionPager(bool compact)
    {
        SectionPagerGrid.ColumnDefinitions.Clear();
        SectionPagerGrid.RowDefinitions.Clear();
        // Compact mode puts the two buttons side by side on the first row, with the label spanning
        // both columns underneath.
        if (compact)
        {
            SectionPagerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SectionPagerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SectionPagerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SectionPagerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(PreviousSectionButton, 0, 0);
            Place(NextSectionButton, 0, 1);
            // The label gets a span of 2 here. The wide branch relies on Place resetting the span
            // to 1, otherwise the label would also cover the next button's column.
            Place(SectionPagerLabel, 1, 0, 2);

            PreviousSectionButton.HorizontalOptions = LayoutOptions.Fill;
            NextSectionButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            SectionPagerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            SectionPagerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SectionPagerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            SectionPagerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(PreviousSectionButton, 0, 0);
            Place(SectionPagerLabel, 0, 1);
            Place(NextSectionButton, 0, 2);

            PreviousSectionButton.HorizontalOptions = LayoutOptions.Start;
            NextSectionButton.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>
    /// Compact mode stacks the actions with the next step on top. Wide mode places Back at the
    /// left, Save in the star column pushed to its end, then Cancel and the next step.
    /// </summary>
    private void ArrangeActions(bool compact)
    {
        ActionsGrid.ColumnDefinitions.Clear();
        ActionsGrid.RowDefinitions.Clear();
        if (compact)
        {
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (var row = 0; row < 4; row++) ActionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(NextActionButton, 0, 0);
            Place(SaveButton, 1, 0);
            Place(CancelOrderButton, 2, 0);
            Place(BackButton, 3, 0);
            SaveButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ActionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(BackButton, 0, 0);
            Place(SaveButton, 0, 1);
            Place(CancelOrderButton, 0, 2);
            Place(NextActionButton, 0, 3);
            SaveButton.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>
    /// Sets the row, the column and the span every time, and the span defaults to 1, so a span left
    /// over from an earlier layout is always cleared.
    /// </summary>
    private static void Place(BindableObject view, int row, int column, int span = 1)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetColumnSpan(view, span);
    }

    /// <summary>
    /// Passes the card and details element names used in the product template, together with the
    /// show and hide captions for the button.
    /// </summary>
    private void ToggleProductDetailsButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            ToggleTemplateDetails(button, "ProductCard", "ProductDetails", "Показать характеристики", "Скрыть характеристики");
        }
    }

    /// <summary>
    /// Does the same as the product toggle, but with the material template's element names and
    /// captions.
    /// </summary>
    private void ToggleMaterialDetailsButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            ToggleTemplateDetails(button, "MaterialCard", "MaterialDetails", "Показать условия и закупку", "Скрыть условия и закупку");
        }
    }
}
