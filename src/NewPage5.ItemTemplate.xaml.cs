/*
 * Builds the row template for NewPage5's item list as a grid of three equal columns, each bound by
 * property name to the item's data context: name, stock and an editable cost on the left, a switch
 * in the middle and a free-text entry on the right. Entry text and switch state bind in MAUI's
 * default two-way mode, so edits flow back to the item.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrireLor.Services;

namespace BrireLor
{
    public partial class NewPage5 : ContentPage
    {
        private static DataTemplate CreateItemTemplate()
        {
            // MAUI calls this factory for each item it shows, so every row gets its own controls
            // and no instance is shared.
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Thickness(10),
                    ColumnSpacing = 10
                };
                // Three star columns split the row width into equal thirds.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var infoStack = new VerticalStackLayout();
                Grid.SetColumn(infoStack, 0);

                var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                infoStack.Children.Add(nameLabel);

                var stockLabel = new Label { TextColor = Colors.Gray };
                // The format string puts the Stock value after the label text, so a Stock of 5
                // shows as "Остаток: 5".
                stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));
                infoStack.Children.Add(stockLabel);

                var costEntry = new Entry { TextColor = Colors.Gray };
                costEntry.SetBinding(Entry.TextProperty, new Binding("EntryCost"));
                infoStack.Children.Add(costEntry);

                grid.Children.Add(infoStack);

                var toggle = new Switch
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(toggle, 1);
                toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
                grid.Children.Add(toggle);

                var textEntry = new Entry
                {
                    Placeholder = "Введите текст",
                    HorizontalOptions = LayoutOptions.Fill
                };
                Grid.SetColumn(textEntry, 2);
                textEntry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
                grid.Children.Add(textEntry);

                // The grid is the root view of each generated row.
                return grid;
            });
        }
    }
}
