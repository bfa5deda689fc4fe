/*
 * Builds the row template for product suggestions. Each row is a bordered two-column grid with the
 * item's name, articul and barcode stacked on the left and an add button on the right, and clicks
 * go to ProductSuggestion_Clicked.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class AddSale : ContentPage
{
    #region Templates

    DataTemplate CreateProductSuggestionTemplate()
    {
        // The factory runs once for each row that is created, so every row gets its own controls
        // and its own Clicked subscription.
        return new DataTemplate(() =>
        {
            var border = new Border
            {
                BackgroundColor = Colors.White,
                Stroke = new SolidColorBrush(Color.FromArgb("#E8DFD2")),
                Padding = new Thickness(8)
            };

            // The Star column gives the text all remaining width, and the Auto column shrinks to
            // the button.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            var details = new VerticalStackLayout { Spacing = 2 };

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.Black
            };
            // Binding paths must match the item's property names exactly; a mismatch just leaves
            // the label empty.
            nameLabel.SetBinding(Label.TextProperty, "name");
            details.Children.Add(nameLabel);

            var articulLabel = new Label
            {
                FontSize = 11,
                TextColor = Color.FromArgb("#65564C")
            };
            articulLabel.SetBinding(Label.TextProperty, "articul");
            details.Children.Add(articulLabel);

            var barcodeLabel = new Label
            {
                FontSize = 11,
                TextColor = Color.FromArgb("#65564C")
            };
            barcodeLabel.SetBinding(Label.TextProperty, "barcode");
            details.Children.Add(barcodeLabel);

            grid.Children.Add(details);

            var addButton = new Button
            {
                Text = "Добавить",
                Padding = new Thickness(10, 0),
                BackgroundColor = Colors.LightYellow,
                TextColor = Colors.Black,
                CornerRadius = 10
            };
            Grid.SetColumn(addButton, 1);
            // The "." path binds the whole row item, so the click handler can get the chosen
            // product from CommandParameter.
            addButton.SetBinding(Button.CommandParameterProperty, ".");
            addButton.Clicked += ProductSuggestion_Clicked;
            grid.Children.Add(addButton);

            border.Content = grid;
            return border;
        });
    }

    #endregion
}
