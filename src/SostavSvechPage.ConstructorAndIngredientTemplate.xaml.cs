/*
 * Sets up the ingredients page: once the XAML is loaded, the constructor gives both collection
 * views their item templates. The ingredient template is built in code, so each bound item is
 * shown as a rounded white card whose single label joins four bound values with fixed separators.
 */
namespace BrireLor;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SostavSvechPage : ContentPage
{
    public SostavSvechPage()
    {
        // This must run first, because it creates the XAML-named TabsCollection and
        // IngridientsCollection that the next lines assign to.
        InitializeComponent();
        TabsCollection.ItemTemplate = CreateSostavItemTemplate();

        // The factory lambda runs once for each displayed item, so every item gets its own Grid,
        // Border and spans rather than sharing instances.
        IngridientsCollection.ItemTemplate = new DataTemplate(() =>
        {
            var frame = new Grid
            {
                Margin = 7,
                BackgroundColor = Colors.Transparent
            };

            // Binding paths are matched by name against each item, and "id" is lowercase. An item
            // with id 3, Name "Wax", EntryText "200" and Metr "g" reads "3. Wax - 200 g".
            var idSpan = new Span { TextColor = Colors.Black };
            idSpan.SetBinding(Span.TextProperty, "id");
            var nameSpan = new Span { TextColor = Colors.Black };
            nameSpan.SetBinding(Span.TextProperty, "Name");
            var entrySpan = new Span { TextColor = Colors.Black };
            entrySpan.SetBinding(Span.TextProperty, "EntryText");
            var metrSpan = new Span { TextColor = Colors.Black };
            metrSpan.SetBinding(Span.TextProperty, "Metr");

            var brd = new Border
            {
                BackgroundColor = Colors.White,
                Stroke = Brush.White,
                StrokeThickness = 0.5,
                Padding = 5,
                Margin = 5,
                Shadow = new Microsoft.Maui.Controls.Shadow
                {
                    Brush = Brush.White,
                    Offset = new Point(0, 3),
                    Opacity = 0.25f,
                    Radius = 10
                },

                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
                Content = new Microsoft.Maui.Controls.Label
                {
                    Margin = 5,
                    FontSize = 15,
                    TextColor = Colors.Black,
                    FormattedText = new FormattedString
                    {
                        Spans =
                        {
                              idSpan,
                              new Span { Text = ". ", TextColor = Colors.Black },
                              nameSpan,
                              new Span { Text = " - ", TextColor = Colors.Black },
                              entrySpan,
                              new Span { Text = " ", TextColor = Colors.Black },
                              metrSpan
                        },

                    }
                }
            };
            // The grid declares no row definitions, so row 0 is its only implicit row, and the
            // card fills it inside the 7-unit margin.
            Grid.SetRow(brd, 0);
            frame.Children.Add(brd);
            return frame;
        });
    }


}
