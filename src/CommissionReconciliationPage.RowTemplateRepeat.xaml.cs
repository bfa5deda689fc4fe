/*
 * Builds the row template for a list of commission reconciliation items, and exposes a Category
 * property that notifies bindings on change. Each row is a vertical stack of labels and entries
 * bound by property name to the row's item. The three entries write edits back to the item and are
 * enabled by its CanEdit flag. The page takes ReconciliationId from the navigation query parameter
 * "id".
 */
using BrireLor.DTOs.Responses;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;

namespace BrireLor;

[QueryProperty(nameof(ReconciliationId), "id")]
public partial class CommissionReconciliationPage : ContentPage
{
    string? _saleCategory;
    /// <summary>
    /// The setter raises a change notification for Category on every assignment, even when the
    /// value is unchanged, so bindings to it re-read the field.
    /// </summary>
    public string? Category
    {
        get => _saleCategory;
        set { _saleCategory = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The lambda runs each time the template creates a row, so every row gets its own controls.
    /// The bindings have no source set, so they resolve against the row's BindingContext, the item.
    /// </summary>
    static DataTemplate CreateReconciliationItemTemplate() => new DataTemplate(() =>
    {
        var productLabel = new Label { FontAttributes = FontAttributes.Bold };
        productLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.ProductName));

        var articleLabel = new Label();
        articleLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.ArticleDisplay));

        var bookLabel = new Label();
        bookLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.BookDisplay));

        var movementLabel = new Label();
        movementLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.MovementDisplay));

        var quantityEntry = new Entry();
        // TwoWay sends typed text back into ActualQuantity through the binding's conversion, so
        // the item sees edits without an explicit save step here.
        quantityEntry.SetBinding(Entry.TextProperty, nameof(CommissionReconciliationItemModel.ActualQuantity), BindingMode.TwoWay);
        // When CanEdit is false the entry still shows the bound value but cannot be edited.
        quantityEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(CommissionReconciliationItemModel.CanEdit));

        var actualPriceEntry = new Entry();
        actualPriceEntry.SetBinding(Entry.TextProperty, nameof(CommissionReconciliationItemModel.ActualUnitPrice), BindingMode.TwoWay);
        actualPriceEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(CommissionReconciliationItemModel.CanEdit));

        var principalPriceEntry = new Entry();
        principalPriceEntry.SetBinding(Entry.TextProperty, nameof(CommissionReconciliationItemModel.PrincipalUnitPrice), BindingMode.TwoWay);
        principalPriceEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(CommissionReconciliationItemModel.CanEdit));

        var warningLabel = new Label();
        warningLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.PriceWarning));
        // The warning text is always bound but is shown only while IsBelowMinimum is true.
        warningLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(CommissionReconciliationItemModel.IsBelowMinimum));

        var resultLabel = new Label();
        resultLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.ResultDisplay));
        // The result text takes its color from the item, so the item decides how each result is
        // highlighted.
        resultLabel.SetBinding(Label.TextColorProperty, nameof(CommissionReconciliationItemModel.ResultColor));

        var retailLabel = new Label();
        retailLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.RetailAmountDisplay));

        var principalLabel = new Label();
        principalLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.PrincipalAmountDisplay));

        var commissionLabel = new Label();
        commissionLabel.SetBinding(Label.TextProperty, nameof(CommissionReconciliationItemModel.CommissionAmountDisplay));

        // The order of Children is the top-to-bottom order in each row.
        return new VerticalStackLayout
        {
            Children =
            {
                productLabel,
                articleLabel,
                bookLabel,
                movementLabel,
                quantityEntry,
                actualPriceEntry,
                principalPriceEntry,
                warningLabel,
                resultLabel,
                retailLabel,
                principalLabel,
                commissionLabel
            }
        };
    });
}
