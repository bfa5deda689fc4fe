/*
 * Builds the row view for a product list in code. The row is a grid of three equal columns: name
 * and stock labels stacked in the first, a centered switch in the second, and a text entry in the
 * third. Each control is bound by property name to the row's inherited binding context.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Net.Http;
using Microsoft.Maui.Controls.Xaml;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor;

public partial class NewPage1 : ContentPage
{
    private sealed class ProductItemTemplate
    {
        /// <summary>
        /// Creates a new, unshared grid on each call. The bound item needs Name, Stock,
        /// IsSwitchToggled and EntryText properties.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                Padding = new Thickness(10.0),
                Margin = new Thickness(5.0, 5.0, 5.0, 5.0)
            };
            // Three Star widths split the width equally, so a 300-unit row gives each column 100
            // units before margins.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var infoStack = new VerticalStackLayout
            {
                Margin = new Thickness(5.0, 5.0, 5.0, 5.0)
            };
            // Only the stack needs a column, because the labels sit inside it.
            Grid.SetColumn(infoStack, 0);

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(5.0, 5.0, 5.0, 5.0)
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            infoStack.Children.Add(nameLabel);

            var stockLabel = new Label
            {
                TextColor = Colors.Gray,
                Margin = new Thickness(5.0, 5.0, 5.0, 5.0)
            };
            stockLabel.SetBinding(Label.TextProperty, new Binding("Stock"));
            infoStack.Children.Add(stockLabel);

            grid.Children.Add(infoStack);

            var toggle = new Switch
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(5.0, 5.0, 5.0, 5.0)
            };
            Grid.SetColumn(toggle, 1);
            // IsToggled binds two-way by default, so flipping the switch writes back to the item.
            toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
            grid.Children.Add(toggle);

            var entry = new Entry
            {
                Placeholder = "Введите текст",
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(5.0, 5.0, 5.0, 5.0)
            };
            Grid.SetColumn(entry, 2);
            // Entry text also binds two-way by default, so typing updates EntryText.
            entry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
            grid.Children.Add(entry);

            return grid;
        }
    }
}
