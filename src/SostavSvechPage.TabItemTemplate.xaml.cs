/*
 * Builds the item template for a list on this page: each item appears as a transparent white-text
 * button showing the item, wrapped in a rounded violet Border with a soft white shadow, inside a
 * padded Grid.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class SostavSvechPage : ContentPage
{
    private DataTemplate CreateSostavItemTemplate()
    {
        // The factory lambda runs once for each item view created, so every item gets its own
        // grid, border and button, with its own handler subscriptions.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(10)
            };

            var button = new Button
            {
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            // Binding to "." uses the whole bound item, so the button shows that item's string
            // form.
            button.SetBinding(Button.TextProperty, new Binding("."));
            button.Pressed += OnPressed;
            button.Released += OnReleased;
            button.Clicked += Button_Clicked;

            // The border fixes each item at 150 wide; the button fills it.
            var border = new Border
            {
                BackgroundColor = Colors.BlueViolet,
                WidthRequest = 150,
                StrokeThickness = 0,
                Padding = new Thickness(10),
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) },
                Shadow = new Shadow
                {
                    Brush = Brush.White,
                    Offset = new Point(0, 3),
                    Opacity = 0.2f,
                    Radius = 6f
                },
                Content = button
            };

            grid.Children.Add(border);
            return grid;
        });
    }
}
