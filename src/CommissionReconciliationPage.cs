/*
 * Builds, in code, the card that shows one commission reconciliation item on this page.
 * CreateReconciliationItemView nests labels, entries and grids into a bordered card. The card's
 * texts, colors, visibility and enabled state are bound by property name to whatever item becomes
 * its binding context, so the card itself holds no item data. Shared styles and value converters
 * come from LookupResource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class CommissionReconciliationPage : ContentPage
{
    /// <summary>
    /// Searches the page's own resource dictionary first, so a page-level entry overrides an
    /// application-wide one with the same key. Returns null when neither dictionary has the key or
    /// there is no current application.
    /// </summary>
    private object LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// Each call returns a new card with no data in it. Everything shown comes from string-path
    /// bindings that resolve against the card's binding context.
    /// </summary>
    private Border CreateReconciliationItemView()
    {
        // One muted color shared by the secondary text: article, movement, field captions, and the
        // retail and commission amounts.
        var mutedColor = Color.FromArgb("#796E68");

        var productName = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold };
        productName.SetBinding(Label.TextProperty, "ProductName");

        var article = new Label { FontSize = 11, TextColor = mutedColor };
        article.SetBinding(Label.TextProperty, "ArticleDisplay");

        var bookLabel = new Label { FontSize = 11, FontAttributes = FontAttributes.Bold };
        bookLabel.SetBinding(Label.TextProperty, "BookDisplay");

        var bookBadge = new Border
        {
            BackgroundColor = Color.FromArgb("#F2ECE4"),
            StrokeThickness = 0,
            Padding = new Thickness(9, 5),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = bookLabel
        };
        // Header column 1 is Auto-sized, so the badge takes only its own width. The name and
        // article stack has no column set, so it sits in the Star column 0 and fills the rest.
        Grid.SetColumn(bookBadge, 1);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Children =
            {
                new VerticalStackLayout { Spacing = 1, Children = { productName, article } },
                bookBadge
            }
        };

        var movement = new Label { FontSize = 11, TextColor = mutedColor };
        movement.SetBinding(Label.TextProperty, "MovementDisplay");

        var quantityEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Введите количество" };
        // Two-way, so edits flow back to ActualQuantity through the converter. If
        // NullableIntConverter is in neither dictionary, the as-cast gives null and the binding
        // has no converter.
        quantityEntry.SetBinding(Entry.TextProperty, new Binding("ActualQuantity", BindingMode.TwoWay, LookupResource("NullableIntConverter") as IValueConverter));
        // The entry is disabled while CanEdit is false; both price entries follow the same rule.
        quantityEntry.SetBinding(VisualElement.IsEnabledProperty, "CanEdit");

        var quantityField = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = "Фактический остаток", FontSize = 10, TextColor = mutedColor },
                new Border { Style = LookupResource("Input") as Style, Content = quantityEntry }
            }
        };
        // Spans both columns, so quantity fills the first row and the two price fields share row 1
        // below it.
        Grid.SetColumnSpan(quantityField, 2);

        var actualPriceEntry = new Entry { Keyboard = Keyboard.Numeric };
        actualPriceEntry.SetBinding(Entry.TextProperty, new Binding("ActualUnitPrice", BindingMode.TwoWay, LookupResource("DecimalConverter") as IValueConverter));
        actualPriceEntry.SetBinding(VisualElement.IsEnabledProperty, "CanEdit");

        var actualPriceField = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = "Фактическая цена продажи", FontSize = 10, TextColor = mutedColor },
                new Border { Style = LookupResource("Input") as Style, Content = actualPriceEntry }
            }
        };
        Grid.SetRow(actualPriceField, 1);

        var principalPriceEntry = new Entry { Keyboard = Keyboard.Numeric };
        principalPriceEntry.SetBinding(Entry.TextProperty, new Binding("PrincipalUnitPrice", BindingMode.TwoWay, LookupResource("DecimalConverter") as IValueConverter));
        principalPriceEntry.SetBinding(VisualElement.IsEnabledProperty, "CanEdit");

        var principalPriceField = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = "Минимальная цена Комитента", FontSize = 10, TextColor = mutedColor },
                new Border { Style = LookupResource("Input") as Style, Content = principalPriceEntry }
            }
        };
        Grid.SetRow(principalPriceField, 1);
        // Row 1, column 1 places this field to the right of the actual sale price. Both columns
        // are Star, so each price field gets half the width.
        Grid.SetColumn(principalPriceField, 1);

        var inputs = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            RowSpacing = 8,
            Children = { quantityField, actualPriceField, principalPriceField }
        };

        var priceWarning = new Label { FontSize = 10, TextColor = Color.FromArgb("#B35B52") };
        priceWarning.SetBinding(Label.TextProperty, "PriceWarning");
        // Text and visibility are bound separately, so the label stays hidden while IsBelowMinimum
        // is false, even if PriceWarning has text.
        priceWarning.SetBinding(VisualElement.IsVisibleProperty, "IsBelowMinimum");

        var result = new Label { FontSize = 11, FontAttributes = FontAttributes.Bold };
        result.SetBinding(Label.TextProperty, "ResultDisplay");
        // The result's color comes from the item rather than being fixed here.
        result.SetBinding(Label.TextColorProperty, "ResultColor");

        var retailAmount = new Label { FontSize = 11, TextColor = mutedColor };
        retailAmount.SetBinding(Label.TextProperty, "RetailAmountDisplay");

        var principalAmount = new Label { FontSize = 11, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End };
        principalAmount.SetBinding(Label.TextProperty, "PrincipalAmountDisplay");

        var commissionAmount = new Label { FontSize = 10, TextColor = mutedColor, HorizontalTextAlignment = TextAlignment.End };
        commissionAmount.SetBinding(Label.TextProperty, "CommissionAmountDisplay");

        var amounts = new VerticalStackLayout
        {
            Spacing = 1,
            HorizontalOptions = LayoutOptions.End,
            Children = { principalAmount, commissionAmount }
        };
        // Principal and commission amounts sit right-aligned in the Auto column, beside the result
        // and retail amount.
        Grid.SetColumn(amounts, 1);

        var totals = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Children =
            {
                new VerticalStackLayout { Spacing = 1, Children = { result, retailAmount } },
                amounts
            }
        };

        // The Card style is skipped if that key is missing. The sections stack top to bottom:
        // header, movement, inputs, warning, totals.
        return new Border
        {
            Style = LookupResource("Card") as Style,
            Margin = new Thickness(2, 5),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { header, movement, inputs, priceWarning, totals }
            }
        };
    }
}
