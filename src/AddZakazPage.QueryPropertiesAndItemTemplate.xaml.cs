/*
 * Builds, in code, the per-item row template for the order editor, so each order item shows as a
 * rounded card. Each card has a name and meta header, a remove button, editable quantity and unit
 * price fields, and a line total. The factory lambda runs once per row the list creates, so every
 * item gets its own controls, and all bindings resolve against that item as BindingContext. The
 * remove button hands the bound item itself to RemoveItemButton_Clicked, which is how the page
 * knows which row to delete.
 */
using BrireLor.Models;
using Microsoft.Maui.Controls.Shapes;

namespace BrireLor
{
    [QueryProperty(nameof(OrderIdParameter), "id")]
    [QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
    public partial class AddZakazPage : ContentPage
    {
        private DataTemplate LoadDataTemplate()
        {
            // Everything inside this lambda, including the Resources lookups, runs when a row is
            // created, not when LoadDataTemplate is called.
            var itemEditorTemplate = new DataTemplate(() =>
            {
                var itemBorder = new Border
                {
                    BackgroundColor = Colors.White,
                    Stroke = new SolidColorBrush(Color.FromArgb("#E8DFD2")),
                    Padding = 12,
                    StrokeShape = new RoundRectangle
                    {
                        CornerRadius = 15
                    }
                };

                var itemRootLayout = new VerticalStackLayout
                {
                    Spacing = 9
                };

                // The star column takes whatever width the button's Auto column leaves, so long
                // names wrap or shrink instead of pushing the button off the card.
                var titleGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 10
                };

                var titleStack = new VerticalStackLayout
                {
                    Spacing = 2
                };

                var nameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 16,
                    TextColor = Color.FromArgb("#3D302B")
                };
                // A path-only binding is one-way, so Name is display only here.
                nameLabel.SetBinding(Label.TextProperty, "Name");
                titleStack.Children.Add(nameLabel);

                var metaLabel = new Label
                {
                    FontSize = 11,
                    TextColor = Color.FromArgb("#796E68")
                };
                metaLabel.SetBinding(Label.TextProperty, "MetaDisplay");
                titleStack.Children.Add(metaLabel);

                titleGrid.Children.Add(titleStack);

                var removeItemButton = new Button
                {
                    Text = "Удалить",
                    BackgroundColor = Color.FromArgb("#F3D4D0"),
                    TextColor = Color.FromArgb("#3D302B"),
                    CornerRadius = 12
                };
                removeItemButton.SetValue(Grid.ColumnProperty, 1);
                // The "." path binds the parameter to the whole BindingContext, the item of this
                // row, rather than to one of its properties.
                removeItemButton.SetBinding(Button.CommandParameterProperty, ".");
                // This is wired per row, so one handler serves all cards and must tell them apart
                // by the sender's CommandParameter.
                removeItemButton.Clicked += RemoveItemButton_Clicked;
                titleGrid.Children.Add(removeItemButton);

                itemRootLayout.Children.Add(titleGrid);

                // The two equal star columns split the space left after the Auto total column, so
                // the quantity and price fields stay the same width whatever the total's length.
                var metricsGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 9
                };

                var quantityStack = new VerticalStackLayout
                {
                    Spacing = 3
                };

                quantityStack.Children.Add(new Label
                {
                    Text = "Количество",
                    Style = (Style)Resources["FieldLabelStyle"]
                });

                var quantityBorder = new Border
                {
                    Style = (Style)Resources["InputBorderStyle"]
                };

                var quantityEntry = new Entry
                {
                    Keyboard = Keyboard.Numeric,
                    BackgroundColor = Colors.Transparent
                };
                // TwoWay pushes text typed by the user back into the item's Quantity, and the
                // Numeric keyboard only limits the on-screen keys, not what the Entry can hold.
                quantityEntry.SetBinding(Entry.TextProperty, new Binding("Quantity", BindingMode.TwoWay));

                quantityBorder.Content = quantityEntry;
                quantityStack.Children.Add(quantityBorder);
                metricsGrid.Children.Add(quantityStack);

                var unitPriceStack = new VerticalStackLayout
                {
                    Spacing = 3
                };
                // Column 1 is the second star column, placing the price beside the quantity.
                unitPriceStack.SetValue(Grid.ColumnProperty, 1);

                unitPriceStack.Children.Add(new Label
                {
                    Text = "Цена за единицу",
                    Style = (Style)Resources["FieldLabelStyle"]
                });

                var unitPriceBorder = new Border
                {
                    Style = (Style)Resources["InputBorderStyle"]
                };

                var unitPriceEntry = new Entry
                {
                    Keyboard = Keyboard.Numeric,
                    BackgroundColor = Colors.Transparent
                };
                // This works like the quantity entry, writing edits back into the item's
                // UnitPrice.
                unitPriceEntry.SetBinding(Entry.TextProperty, new Binding("UnitPrice", BindingMode.TwoWay));

                unitPriceBorder.Content = unitPriceEntry;
                unitPriceStack.Children.Add(unitPriceBorder);
                metricsGrid.Children.Add(unitPriceStack);

                var lineTotalLabel = new Label
                {
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#3D302B"),
                    VerticalTextAlignment = TextAlignment.End,
                    Margin = new Thickness(0, 0, 0, 11)
                };
                lineTotalLabel.SetValue(Grid.ColumnProperty, 2);
                // LineTotalDisplay is a separate binding, so this label changes after a quantity
                // or price edit only if the item raises a change notification for
                // LineTotalDisplay.
                lineTotalLabel.SetBinding(Label.TextProperty, "LineTotalDisplay");
                metricsGrid.Children.Add(lineTotalLabel);

                itemRootLayout.Children.Add(metricsGrid);
                itemBorder.Content = itemRootLayout;

                // The outer Border is the root view returned for each row.
                return itemBorder;
            });

            return itemEditorTemplate;
        }
    }
}
