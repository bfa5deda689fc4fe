using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace BrireLor
{
    public partial class TransportCompaniesPage : ContentPage
    {
        /// <summary>
        /// One shipment card of the list (the layout TransportCompaniesPage.xaml sketches); the
        /// styles come from the page Resources that InitializeComponent fills.
        /// </summary>
        private object CreateShipmentItem()
        {
            var ink = Color.FromArgb("#3D302B");
            // Throws if the page Resources lack "TransportLabel" or hold a non-Style under that
            // key, so this must run after InitializeComponent has filled them.
            var secondary = (Style)Resources["TransportLabel"];

            Label Bound(string path, Style? style = null)
            {
                var label = new Label { LineBreakMode = LineBreakMode.WordWrap };
                // A label gets either the style or the ink colour, never both, because an explicit
                // TextColor would override the style's setter.
                if (style != null) label.Style = style; else label.TextColor = ink;
                label.SetBinding(Label.TextProperty, path);
                return label;
            }

            Button ItemButton(string text, string style, EventHandler clicked)
            {
                var button = new Button { Text = text, Style = (Style)Resources[style], HorizontalOptions = LayoutOptions.Fill };
                // Each button carries its card's OrderId as CommandParameter, bound against the
                // item that card shows.
                button.SetBinding(Button.CommandParameterProperty, nameof(Models.SiteCdekShipmentModel.OrderId));
                button.Clicked += clicked;
                // Both item buttons share the page's press and release handlers.
                button.Pressed += TransportButton_Pressed;
                button.Released += TransportButton_Released;
                return button;
            }

            var header = Bound("Header");
            header.FontAttributes = FontAttributes.Bold;
            var error = Bound("ErrorDisplay");
            error.TextColor = Color.FromArgb("#a64035");
            error.FontSize = 12;
            // IsVisibleProperty here is the inherited VisualElement property, so the label shows
            // only while HasError is true.
            error.SetBinding(IsVisibleProperty, "HasError");

            return new Border
            {
                BackgroundColor = Color.FromArgb("#F8F4ED"),
                Stroke = new SolidColorBrush(Color.FromArgb("#E7DED1")),
                StrokeThickness = 1,
                Padding = new Thickness(10),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(13) },
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        header,
                        Bound("StatusDisplay", secondary),
                        Bound("TrackingDisplay"),
                        Bound("AddressDisplay", secondary),
                        Bound("PaymentDisplay", secondary),
                        Bound("AccountingDisplay", secondary),
                        Bound("CheckedDisplay", secondary),
                        error,
                        ItemButton("Документы и оплата", "TransportSecondary", SelectShipment_Clicked),
                        ItemButton("Схема упаковки PDF", "TransportPrimary", PackingScheme_Clicked)
                    }
                }
            };
        }
    }
}
