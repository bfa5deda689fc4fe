/*
 * Builds, in code, the view tree that shows one sale line in a list. The tree is a rounded white
 * card with the bound item's name and category, a row reading quantity x price = sum, and a red
 * delete tile. Every binding resolves against the element's BindingContext, so the tree works for
 * any item exposing Name, Category, Quantity, Price and Sum. The quantity, price and delete
 * buttons pass the whole bound item as CommandParameter and raise handlers on root, so the page
 * decides what editing or removal means.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class AddSale : ContentPage
{
    private sealed partial class ji
    {
        /// <summary>
        /// Builds a fresh set of controls and subscriptions on every call and returns the outer
        /// Grid typed as object; nothing is cached or shared between items.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Margin 3 plus Padding 5 leaves 8 units on each side between the card and
            // neighbouring items.
            Grid result = new Grid { BackgroundColor = Colors.Transparent, Margin = new Thickness(3), Padding = new Thickness(5) };

            // The card: a thin white stroke on a white background with a faint white shadow
            // shifted 5 units down, clipped to 15-unit rounded corners.
            Border border = new Border
            {
                StrokeThickness = 0.5,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15, 15, 15, 15) },
                BackgroundColor = Colors.White,
                Stroke = Brush.White,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(5),
                Shadow = new Shadow
                {
                    Brush = Brush.White,
                    Opacity = 0.25f,
                    Offset = new Point(0, 5),
                    Radius = 10f,
                }
            };

            // Star columns split the width 7:3, so a 300-unit card gives 210 to the text and
            // figures and 90 to the delete tile; both Auto rows size to their content.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(new GridLength(7, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(3, GridUnitType.Star))),
                RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto),
                            new RowDefinition(GridLength.Auto)),
                Margin = new Thickness(5),
                Padding = new Thickness(5)
            };

            Grid grid2 = new Grid
            {
                BackgroundColor = Colors.Transparent, 
                RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), 
                    new RowDefinition(GridLength.Auto))
            };
            // The name and category block sits in row 0, column 0, above the figures row.
            Grid.SetRow(grid2, 0);
            Grid.SetColumn(grid2, 0);

            Label label = new Label
            {
                TextColor = Colors.Black,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };
            Grid.SetRow(label, 0);
            // The path is relative to the item set as BindingContext, not to the page.
            label.SetBinding(Label.TextProperty, new Binding("Name"));

            Label label2 = new Label
            {
                TextColor = Colors.Black,
                FontAttributes = FontAttributes.Italic,
                FontSize = 13
            };
            Grid.SetRow(label2, 1);
            label2.SetBinding(Label.TextProperty, new Binding("Category"));

            grid2.Children.Add(label);
            grid2.Children.Add(label2);

            // Columns alternate Star and Auto, so the "x" and "=" labels take only their natural
            // width and the quantity, price and sum each get an equal third of what remains.
            Grid grid3 = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), 
                    new ColumnDefinition(GridLength.Auto), 
                    new ColumnDefinition(GridLength.Star), 
                    new ColumnDefinition(GridLength.Auto), 
                    new ColumnDefinition(GridLength.Star))
            };
            Grid.SetRow(grid3, 1);
            Grid.SetColumn(grid3, 0);

            Button button = new Button
            {
                TextColor = Colors.Black,
                FontAttributes = FontAttributes.Bold,
                FontSize = 13,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Black,
                BorderWidth = 1,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(button, 0);
            // The format only decorates the shown text, e.g. a Quantity of 3 shows as "3 шт"; the
            // number itself stays on the item.
            button.SetBinding(Button.TextProperty, new Binding("Quantity", stringFormat: "{0} шт"));
            // Binding to "." hands the handler the item this row shows rather than an index or the
            // button.
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // Each item's button holds its own subscription to the handler on root.
            button.Clicked += root.Button_Clicked_2;

            Label label3 = new Label
            {
                Text = "x",
                TextColor = Colors.Black,
                FontSize = 13,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(label3, 1);

            Button button2 = new Button
            {
                TextColor = Colors.Black,
                FontAttributes = FontAttributes.Bold,
                FontSize = 13,
                BackgroundColor = Colors.Transparent,
                BorderColor = Colors.Black,
                BorderWidth = 1,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(button2, 2);
            button2.SetBinding(Button.TextProperty, new Binding("Price", stringFormat: "{0} руб"));
            button2.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // The price button goes to Button_Clicked_3, a different handler from the quantity
            // button's.
            button2.Clicked += root.Button_Clicked_3;

            Label label4 = new Label
            {
                Text = "=",
                TextColor = Colors.Black,
                FontSize = 13,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(label4, 3);

            Label label5 = new Label
            {
                TextColor = Colors.Black,
                FontAttributes = FontAttributes.Bold,
                FontSize = 13,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(label5, 4);
            // Sum is only read here, never computed; the label changes only when the item reports
            // that Sum changed.
            label5.SetBinding(Label.TextProperty, new Binding("Sum", stringFormat: "{0} руб"));

            grid3.Children.Add(button);
            grid3.Children.Add(label3);
            grid3.Children.Add(button2);
            grid3.Children.Add(label4);
            grid3.Children.Add(label5);

            // Red delete tile, fixed at 45 units high and centred in its cell.
            Border border2 = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15, 15, 15, 15) },
                BackgroundColor = Colors.Red,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 45,
                Margin = new Thickness(5),
                Shadow = new Shadow
                {
                    Brush = Brush.White,
                    Opacity = 0.25f,
                    Offset = new Point(0, 5),
                    Radius = 10f
                }
            };
            Grid.SetColumn(border2, 1);
            Grid.SetRow(border2, 0);
            // Spanning both rows puts the tile in column 1, vertically centred beside the text and
            // the figures together.
            Grid.SetRowSpan(border2, 2);

            Grid grid4 = new Grid
            {
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(3),
            };

            Image image = new Image
            {
                Source = ImageSource.FromFile("delete_icon.png"),
                BackgroundColor = Colors.Transparent,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(2),
            };

            // An empty transparent button laid over the icon makes the whole tile tappable while
            // the image shows through.
            Button button3 = new Button
            {
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
            };
            button3.SetBinding(Button.CommandParameterProperty, new Binding("."));
            button3.Clicked += root.Button_Clicked;
            // Pressed and Released go to root alongside Clicked.
            button3.Pressed += root.OnPressed;
            button3.Released += root.OnReleased;

            grid4.Children.Add(image);
            // Added after the image, so the button is drawn on top and receives the touches.
            grid4.Children.Add(button3);
            border2.Content = grid4;

            // children2 is the same instance as grid; placement comes from the attached row and
            // column values, so adding order affects only which child is drawn on top.
            Grid children2 = grid;
            children2.Children.Add(grid2);
            children2.Children.Add(grid3);
            children2.Children.Add(border2);
            border.Content = children2;

            result.Children.Add(border);
            return result;
        }
    }
}
