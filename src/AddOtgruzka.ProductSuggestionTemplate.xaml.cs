/*
 * Builds the look of each product suggestion: a white bordered card whose left column stacks the
 * item's name, articul and barcode, and whose right column holds an add button. The button carries
 * the bound item as its command parameter and sends clicks to ProductSuggestion_Clicked, so the
 * handler can tell which suggestion was picked.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor
{
    public partial class AddOtgruzka : ContentPage
    {
        private DataTemplate CreateProductSuggestionTemplate()
        {
            // The factory lambda runs for each displayed item, so each item gets its own labels,
            // button and click subscription.
            return new DataTemplate(() =>
            {
                var secondaryTextColor = Color.FromArgb("#65564C");

                var nameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.Black
                };
                // Bindings use string paths resolved against each item's binding context at
                // runtime, so the paths must match the item's property names.
                nameLabel.SetBinding(Label.TextProperty, "name");

                var articulLabel = new Label
                {
                    FontSize = 11d,
                    TextColor = secondaryTextColor
                };
                articulLabel.SetBinding(Label.TextProperty, "articul");

                var barcodeLabel = new Label
                {
                    FontSize = 11d,
                    TextColor = secondaryTextColor
                };
                barcodeLabel.SetBinding(Label.TextProperty, "barcode");

                var infoStack = new VerticalStackLayout
                {
                    Spacing = 2d
                };
                infoStack.Children.Add(nameLabel);
                infoStack.Children.Add(articulLabel);
                infoStack.Children.Add(barcodeLabel);

                var addButton = new Button
                {
                    Text = "Добавить",
                    Padding = new Thickness(10d, 0d),
                    BackgroundColor = Colors.LightYellow,
                    TextColor = Colors.Black,
                    CornerRadius = 10
                };
                // Column 1 is the Auto column, so the button takes its natural width and the Star
                // column gives the text the rest.
                Grid.SetColumn(addButton, 1);
                // The "." path binds the whole item rather than one of its properties.
                addButton.SetBinding(Button.CommandParameterProperty, ".");
                addButton.Clicked += ProductSuggestion_Clicked;

                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 8d
                };
                // infoStack has no column set, so it stays in column 0.
                grid.Children.Add(infoStack);
                grid.Children.Add(addButton);

                var border = new Border
                {
                    BackgroundColor = Colors.White,
                    Stroke = new SolidColorBrush(Color.FromArgb("#E8DFD2")),
                    Padding = new Thickness(8d),
                    Content = grid
                };

                return border;
            });
        }
    }
}
