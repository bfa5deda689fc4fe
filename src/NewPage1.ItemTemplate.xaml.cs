/*
 * Builds in code the visual tree for one list item: a padded three-column grid holding a name and
 * stock label stack, a switch and a text entry. Each control binds to a property of the grid's
 * inherited binding context, so the grid shows whichever object that context is.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;
#nullable disable
public partial class NewPage1 : ContentPage
{
    private sealed partial class ItemTemplate
    {
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                Padding = new Thickness(10),
                ColumnSpacing = 10d
            };
            // Three star columns split the width evenly after padding and spacing are taken off.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var infoStack = new VerticalStackLayout();
            Grid.SetColumn(infoStack, 0);

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            // No binding source is set, so the path resolves against the binding context the grid
            // inherits.
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            infoStack.Children.Add(nameLabel);

            var stockLabel = new Label
            {
                TextColor = Colors.Gray
            };
            stockLabel.SetBinding(Label.TextProperty, new Binding("Stock"));
            infoStack.Children.Add(stockLabel);

            grid.Children.Add(infoStack);

            var toggle = new Switch
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(toggle, 1);
            // The switch uses the default mode of IsToggled, which is two-way in MAUI, so toggling
            // it writes back to the item.
            toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
            grid.Children.Add(toggle);

            var entry = new Entry
            {
                Placeholder = "Введите текст",
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(entry, 2);
            // Entry text also binds two-way by default, so typing updates EntryText.
            entry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
            grid.Children.Add(entry);

            // Each call creates new controls, so items never share instances.
            return grid;
        }
    }
}
