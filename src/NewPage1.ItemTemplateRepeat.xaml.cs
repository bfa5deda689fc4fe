/*
 * Builds in code the view for one list row: a bold name over gray stock text on the left, a
 * centered switch in the middle and a text entry on the right. Each control is bound by property
 * name to the row's binding context. The nested class holds no state, and each call returns a new
 * Grid, so rows never share controls.
 */
namespace BrireLor;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using Colors = Microsoft.Maui.Graphics.Colors;
using Size = Microsoft.Maui.Graphics.Size;
using Point = Microsoft.Maui.Graphics.Point;
using Rect = Microsoft.Maui.Graphics.Rect;
using Color = Microsoft.Maui.Graphics.Color;
using GridLength = Microsoft.Maui.GridLength;
using NavigationPage = Microsoft.Maui.Controls.NavigationPage;
using Button = Microsoft.Maui.Controls.Button;
using ActivityIndicator = Microsoft.Maui.Controls.ActivityIndicator;
using ProgressBar = Microsoft.Maui.Controls.ProgressBar;
using BoxView = Microsoft.Maui.Controls.BoxView;
using CheckBox = Microsoft.Maui.Controls.CheckBox;
using DatePicker = Microsoft.Maui.Controls.DatePicker;
using Editor = Microsoft.Maui.Controls.Editor;
using Entry = Microsoft.Maui.Controls.Entry;
using Image = Microsoft.Maui.Controls.Image;
using WebView = Microsoft.Maui.Controls.WebView;
using Microsoft.Maui.Platform;
public partial class NewPage1 : ContentPage
{
    private sealed class ItemTemplate
    {
        internal object LoadDataTemplate()
        {
            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold
            };
            // String paths resolve against the BindingContext the grid inherits. A property the
            // context lacks yields no value instead of an exception.
            nameLabel.SetBinding(Label.TextProperty, "Name");

            var stockLabel = new Label
            {
                TextColor = Colors.Gray
            };
            stockLabel.SetBinding(Label.TextProperty, "Stock");

            var textStack = new VerticalStackLayout
            {
                Children =
                {
                    nameLabel,
                    stockLabel
                }
            };
            // Grid.SetColumn sets an attached property on the child. The grid reads it at layout,
            // so it can be set before the child is added.
            Grid.SetColumn(textStack, 0);

            var toggle = new Switch
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Switch.IsToggled binds two-way by default, so flipping the switch writes back to
            // IsSwitchToggled on the item.
            toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");
            Grid.SetColumn(toggle, 1);

            var entry = new Entry
            {
                Placeholder = "Введите текст",
                HorizontalOptions = LayoutOptions.Fill
            };
            // Entry.Text is also two-way by default, so typing updates EntryText. The placeholder
            // shows only while the text is empty.
            entry.SetBinding(Entry.TextProperty, "EntryText");
            Grid.SetColumn(entry, 2);

            // The three star columns split the remaining width equally. For example, a 400-wide
            // row minus 20 of padding and 20 of spacing leaves 120 per column.
            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Padding = new Thickness(10),
                ColumnSpacing = 10,
                Children =
                {
                    textStack,
                    toggle,
                    entry
                }
            };
        }
    }
}
