using System.Net.Http.Json;
using BrireLor.Models;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Extensions;
using BarcodeFormat = ZXing.Net.Maui.BarcodeFormat;
using ZXing.Net.Maui;
#if WINDOWS
using Windows.Foundation;
using Windows.UI.Core;
using Microsoft.UI.Xaml;
#endif
#if ANDROID
using Android.Content;
using Android.Views;
using Android.Widget;
using Microsoft.Maui.Handlers;
using BrireLor.Helpers;
#endif

namespace BrireLor
{
    public partial class AddZakazPage : ContentPage
    {
        private sealed partial class PrivateCustomerTemplate
        {
            /// <summary>
            /// The page whose handler takes the chosen customer.
            /// </summary>
            internal AddZakazPage root;

            internal object LoadDataTemplate()
            {
                var nameLabel = new Microsoft.Maui.Controls.Label
                {
                    FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#3D302B")
                };
                nameLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "FullName");

                var phoneLabel = new Microsoft.Maui.Controls.Label
                {
                    FontSize = 11.0,
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#796E68")
                };
                phoneLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "Phone");

                var emailLabel = new Microsoft.Maui.Controls.Label
                {
                    FontSize = 11.0,
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#796E68")
                };
                emailLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "Email");

                var verticalStackLayout = new Microsoft.Maui.Controls.VerticalStackLayout
                {
                    Spacing = 2.0
                };
                verticalStackLayout.Children.Add(nameLabel);
                verticalStackLayout.Children.Add(phoneLabel);
                verticalStackLayout.Children.Add(emailLabel);

                var button = new Microsoft.Maui.Controls.Button
                {
                    Text = "Выбрать",
                    Padding = new Microsoft.Maui.Thickness(10.0, 0.0),
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#F2E1BF"),
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#3D302B"),
                    CornerRadius = 10
                };
                Microsoft.Maui.Controls.Grid.SetColumn(button, 1);
                button.SetBinding(Microsoft.Maui.Controls.Button.CommandParameterProperty, ".");
                button.Clicked += root.PrivateCustomerResult_Clicked;

                var grid = new Microsoft.Maui.Controls.Grid
                {
                    ColumnDefinitions = new Microsoft.Maui.Controls.ColumnDefinitionCollection(new Microsoft.Maui.Controls.ColumnDefinition[]
                    {
                        new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                        new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto)
                    }),
                    ColumnSpacing = 8.0
                };
                grid.Children.Add(verticalStackLayout);
                grid.Children.Add(button);

                var border = new Microsoft.Maui.Controls.Border
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
                    Stroke = new Microsoft.Maui.Controls.SolidColorBrush(Microsoft.Maui.Graphics.Color.FromArgb("#E8DFD2")),
                    Padding = new Microsoft.Maui.Thickness(8.0),
                    Content = grid
                };
                return border;
            }
        }
    }
}
