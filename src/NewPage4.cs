/*
 * Builds the row template for a list: each row is a three-column grid whose controls bind by
 * property name to that row's item. The first column stacks a bold name, a gray stock line and a
 * cost entry, the second holds a centred switch, and the third holds a text entry.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor
{
    public partial class NewPage4 : ContentPage
    {
        private static DataTemplate CreateItemTemplate()
        {
            // The factory lambda runs once per created row, so each row gets its own grid and
            // controls instead of sharing one set.
            return new DataTemplate(() =>
            {
                // The three Star columns split the space left after padding and spacing equally:
                // at 300 wide, 300 minus 20 padding minus 20 spacing leaves 260, about 86.7 per
                // column.
                var grid = new Grid
                {
                    Padding = 10,
                    ColumnSpacing = 10,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Star },
                    },
                };

                var nameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");

                var stockLabel = new Label
                {
                    TextColor = Colors.Gray
                };
                // The Stock value fills the {0} slot of the format string, and the binding is
                // one-way by default.
                stockLabel.SetBinding(Label.TextProperty, "Stock", stringFormat: "Остаток: {0}");

                var costEntry = new Entry
                {
                    TextColor = Colors.Gray
                };
                // Entry text binds two-way by default, so edits write back to EntryCost.
                costEntry.SetBinding(Entry.TextProperty, "EntryCost");

                var infoStack = new VerticalStackLayout
                {
                    Children =
                    {
                        nameLabel,
                        stockLabel,
                        costEntry,
                    }
                };
                Grid.SetColumn(infoStack, 0);
                grid.Children.Add(infoStack);

                var toggle = new Switch
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // IsToggled binds two-way by default, so taps write back to IsSwitchToggled.
                toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");
                Grid.SetColumn(toggle, 1);
                grid.Children.Add(toggle);

                var textEntry = new Entry
                {
                    Placeholder = "Введите текст",
                    HorizontalOptions = LayoutOptions.Fill
                };
                textEntry.SetBinding(Entry.TextProperty, "EntryText");
                Grid.SetColumn(textEntry, 2);
                grid.Children.Add(textEntry);

                return grid;
            });
        }
    }
}
