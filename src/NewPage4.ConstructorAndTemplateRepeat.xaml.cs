/*
 * Defines a page whose constructor only loads its XAML-declared layout, plus a static factory for
 * a per-item template. The template builds a three-column grid whose controls bind by property
 * name to each item's binding context: Name, Stock, EntryCost, IsSwitchToggled and EntryText.
 */
using BrireLor.ViewModels;
using BrireLor.Services;

namespace BrireLor;

public partial class NewPage4 : ContentPage
{
    public NewPage4()
    {
        InitializeComponent();
    }

    private static DataTemplate CreateItemTemplate()
    {
        // The lambda runs once for each realized item, so every item gets its own fresh grid and
        // controls.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Padding = new Thickness(10),
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
            nameLabel.SetBinding(Label.TextProperty, "Name");

            var stockLabel = new Label { TextColor = Colors.Gray };
            // Stock replaces {0} in the format string, so a Stock of 5 shows the prefix followed
            // by 5.
            stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));

            var costEntry = new Entry { TextColor = Colors.Gray };
            // Entry.Text binds two-way by default, so edits write back to EntryCost.
            costEntry.SetBinding(Entry.TextProperty, "EntryCost");

            var infoStack = new VerticalStackLayout();
            infoStack.Children.Add(nameLabel);
            infoStack.Children.Add(stockLabel);
            infoStack.Children.Add(costEntry);
            grid.Add(infoStack, 0);

            var toggle = new Switch
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Switch.IsToggled also binds two-way by default, so toggling updates IsSwitchToggled.
            toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");
            grid.Add(toggle, 1);

            var textEntry = new Entry
            {
                Placeholder = "Введите текст",
                HorizontalOptions = LayoutOptions.Fill
            };
            textEntry.SetBinding(Entry.TextProperty, "EntryText");
            grid.Add(textEntry, 2);

            return grid;
        });
    }
}
