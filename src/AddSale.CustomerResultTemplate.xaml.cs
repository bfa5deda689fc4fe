/*
 * Builds, in code, the visual tree for one customer result row: name, phone and email stacked on
 * the left of a two-column grid, a select button on the right, all inside a white bordered frame.
 * The labels bind to the row's binding context, and the button passes that same item to the page's
 * click handler.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class AddSale : ContentPage
{
    private sealed partial class CustomerResultTemplate
    {
        /// <summary>
        /// Creates new controls on each call, so every templated row gets its own tree rather than
        /// sharing instances.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var secondaryTextColor = Color.FromArgb("#65564C");

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.Black,
            };
            nameLabel.SetBinding(Label.TextProperty, "FullName");

            var phoneLabel = new Label
            {
                FontSize = 11d,
                TextColor = secondaryTextColor,
            };
            phoneLabel.SetBinding(Label.TextProperty, "Phone");

            var emailLabel = new Label
            {
                FontSize = 11d,
                TextColor = secondaryTextColor,
            };
            emailLabel.SetBinding(Label.TextProperty, "Email");

            var details = new VerticalStackLayout
            {
                Spacing = 2d,
            };
            details.Children.Add(nameLabel);
            details.Children.Add(phoneLabel);
            details.Children.Add(emailLabel);

            var selectButton = new Button
            {
                Text = "Выбрать",
                Padding = new Thickness(10d, 0d),
                BackgroundColor = Colors.LightYellow,
                TextColor = Colors.Black,
                CornerRadius = 10,
            };
            Grid.SetColumn(selectButton, 1);
            // Binding to "." passes the whole bound item, so the click handler can tell from
            // CommandParameter which customer was chosen.
            selectButton.SetBinding(Button.CommandParameterProperty, ".");
            // Subscribing to root's handler sends the click out of the template to the enclosing
            // page.
            selectButton.Clicked += root.PrivateCustomerResult_Clicked;

            // The star column gives the details all remaining width, while the auto column is only
            // as wide as the button.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8d,
            };
            layout.Children.Add(details);
            layout.Children.Add(selectButton);

            var border = new Border
            {
                BackgroundColor = Colors.White,
                Stroke = new SolidColorBrush(Color.FromArgb("#E8DFD2")),
                Padding = new Thickness(8d),
                Content = layout,
            };

            return border;
        }
    }
}
