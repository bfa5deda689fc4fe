/*
 * Builds the reusable card layout for one product in the price list: a photo area with overlaid
 * badges, a header with name, article and status, a description, five price tiles and a tappable
 * barcode block. Every card element takes its data through bindings to the item that becomes the
 * card's binding context. The page's own handlers receive each card's taps, and the item reaches
 * them as the CommandParameter of the tapped button. Colours and styles come from
 * SetStaticResource, which looks up theme keys in the page resources first and then in the
 * application resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class PriceSvechPage : ContentPage
{
    /// <summary>
    /// Returns a template rather than a finished view, so the list can create as many cards as it
    /// needs from one definition.
    /// </summary>
    DataTemplate CreateProductCardTemplate()
    {
        // The factory lambda runs once for each card the list creates, so each card gets its own
        // controls and its own handler subscriptions on the open and barcode buttons.
        return new DataTemplate(() =>
        {
            var card = new Border
            {
                Margin = new Thickness(3),
                Padding = new Thickness(0),
                Stroke = new SolidColorBrush(Color.FromArgb("#66FFFFFF")),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(22) },
                Shadow = new Shadow
                {
                    Brush = Brush.Black,
                    Opacity = 0.18f,
                    Offset = new Point(0, 6),
                    Radius = 14
                }
            };
            // The resource value is copied into the property once, when the card is built, so a
            // later change to the SurfaceBlue entry does not reach cards that already exist.
            SetStaticResource(card, VisualElement.BackgroundColorProperty, "SurfaceBlue");

            // Row 0 gives the photo area a fixed 220-unit height regardless of image size, and row
            // 1 grows to fit the product information.
            var cardGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(new GridLength(220)),
                    new RowDefinition(GridLength.Auto))
            };

            // Photo area
            var photoGrid = new Grid { BackgroundColor = Color.FromArgb("#F7F2EC") };
            Grid.SetRow(photoGrid, 0);

            var photo = new Image
            {
                Margin = new Thickness(10),
                Aspect = Aspect.AspectFit,
                BackgroundColor = Colors.Transparent
            };
            // The image is visible only while HasPhotos is true, and the placeholder below is
            // visible only while HasNoPhotos is true. The item has to keep these two values
            // opposite, or both views or neither will show.
            photo.SetBinding(Image.SourceProperty, new Binding("CurrentPhotoSource"));
            photo.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPhotos"));
            photoGrid.Children.Add(photo);

            var noPhotoStack = new VerticalStackLayout
            {
                Spacing = 5,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            noPhotoStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasNoPhotos"));
            var noPhotoLabel = new Label
            {
                Text = "Фото пока нет",
                FontAttributes = FontAttributes.Italic,
                HorizontalTextAlignment = TextAlignment.Center
            };
            SetStaticResource(noPhotoLabel, Label.TextColorProperty, "TextSecondary");
            noPhotoStack.Children.Add(noPhotoLabel);
            // Children of one grid cell are drawn in the order they are added, so the open badge
            // and counter badge added after this placeholder appear on top of the photo.
            photoGrid.Children.Add(noPhotoStack);

            // Sits in the top-right corner of the photo area, over the image.
            var openBadge = new Border
            {
                Margin = new Thickness(12),
                Padding = new Thickness(10, 7),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
            };
            SetStaticResource(openBadge, VisualElement.BackgroundColorProperty, "AccentCoral");

            var openGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 6
            };
            // With no column set, the edit icon stays in column 0, to the left of the label placed
            // in column 1.
            openGrid.Children.Add(new Image
            {
                Source = ImageSource.FromFile("editicon.png"),
                HeightRequest = 18,
                WidthRequest = 18,
                Aspect = Aspect.AspectFit
            });

            var openLabel = new Label
            {
                Text = "Открыть",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center
            };
            SetStaticResource(openLabel, Label.TextColorProperty, "TextPrimary");
            Grid.SetColumn(openLabel, 1);
            openGrid.Children.Add(openLabel);

            // A transparent button over the icon and label makes the whole badge one tap target.
            // Because it is added last and spans both columns, it sits above the other two
            // children and receives the touch.
            var openButton = new Button
            {
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(0)
            };
            Grid.SetColumnSpan(openButton, 2);
            // The "." path binds the card's item itself, so the click handler can tell which
            // product was tapped by reading the sender's CommandParameter.
            openButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // The same OnPressed and OnReleased pair is also attached to the barcode button
            // further down.
            openButton.Pressed += OnPressed;
            openButton.Released += OnReleased;
            openButton.Clicked += OpenProduct_Clicked;
            openGrid.Children.Add(openButton);

            openBadge.Content = openGrid;
            photoGrid.Children.Add(openBadge);

            // The counter is centred along the bottom edge of the photo, 9 units above it, on a
            // semi-transparent white background so it stays readable over any photo.
            var counterBadge = new Border
            {
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(8, 4),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = Color.FromArgb("#B8FFFFFF"),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) }
            };
            // The counter is hidden for zero or one photo, where the item's HasMultiplePhotos is
            // expected to be false.
            counterBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasMultiplePhotos"));
            var counterLabel = new Label
            {
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            counterLabel.SetBinding(Label.TextProperty, new Binding("PhotoCounter"));
            SetStaticResource(counterLabel, Label.TextColorProperty, "TextPrimary");
            counterBadge.Content = counterLabel;
            photoGrid.Children.Add(counterBadge);

            cardGrid.Children.Add(photoGrid);

            // Product information
            var infoStack = new VerticalStackLayout
            {
                Padding = new Thickness(15, 13, 15, 15),
                Spacing = 11
            };
            Grid.SetRow(infoStack, 1);

            // The Star column lets the title take whatever width the Auto-sized status badge
            // leaves free, with a 10-unit gap between them.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10
            };

            var titleStack = new VerticalStackLayout { Spacing = 3 };
            // A long name is cut after two lines with an ellipsis at the end, so the card height
            // stays bounded.
            var nameLabel = new Label
            {
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                MaxLines = 2,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Binding paths are looked up by name on the item when the binding resolves. A path
            // that does not match a property leaves the label empty and raises no error.
            nameLabel.SetBinding(Label.TextProperty, new Binding("name"));
            SetStaticResource(nameLabel, Label.TextColorProperty, "TextPrimary");
            titleStack.Children.Add(nameLabel);

            var articleLabel = new Label { FontSize = 12 };
            // With articul set to "A-12", the label reads "Артикул: A-12".
            articleLabel.SetBinding(Label.TextProperty, new Binding("articul", stringFormat: "Артикул: {0}"));
            SetStaticResource(articleLabel, Label.TextColorProperty, "TextSecondary");
            titleStack.Children.Add(articleLabel);
            headerGrid.Children.Add(titleStack);

            var statusBadge = new Border
            {
                Padding = new Thickness(9, 5),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                VerticalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(statusBadge, 1);
            SetStaticResource(statusBadge, VisualElement.BackgroundColorProperty, "AccentYellow");
            var statusLabel = new Label { FontSize = 11 };
            statusLabel.SetBinding(Label.TextProperty, new Binding("status"));
            SetStaticResource(statusLabel, Label.TextColorProperty, "TextPrimary");
            statusBadge.Content = statusLabel;
            headerGrid.Children.Add(statusBadge);

            infoStack.Children.Add(headerGrid);

            // The description is limited to three lines and truncated at the end.
            var descriptionLabel = new Label
            {
                FontSize = 13,
                MaxLines = 3,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            descriptionLabel.SetBinding(Label.TextProperty, new Binding("description"));
            SetStaticResource(descriptionLabel, Label.TextColorProperty, "TextPrimary");
            infoStack.Children.Add(descriptionLabel);

            // Prices
            var pricesGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                ColumnSpacing = 8,
                RowSpacing = 8
            };

            // Builds the caption over a value bound to the given path, with " ₽" appended. A
            // retail value of 1500 shows as "1500 ₽", using the value's default text form without
            // fixed decimals.
            VerticalStackLayout CreatePriceStack(string caption, string path)
            {
                var stack = new VerticalStackLayout { Spacing = 1 };
                var captionLabel = new Label { Text = caption };
                SetStaticResource(captionLabel, VisualElement.StyleProperty, "PriceCaptionStyle");
                stack.Children.Add(captionLabel);

                var valueLabel = new Label();
                valueLabel.SetBinding(Label.TextProperty, new Binding(path, stringFormat: "{0} ₽"));
                SetStaticResource(valueLabel, VisualElement.StyleProperty, "PriceValueStyle");
                stack.Children.Add(valueLabel);
                return stack;
            }

            // Sets only the shared shape, padding and grid position; each caller adds its own
            // background and content.
            Border CreatePriceTile(int row, int column)
            {
                var tile = new Border
                {
                    Padding = new Thickness(10, 8),
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(13) }
                };
                Grid.SetRow(tile, row);
                Grid.SetColumn(tile, column);
                return tile;
            }

            var primeTile = CreatePriceTile(0, 0);
            // Prime, marketplace and wholesale share this semi-transparent white. Retail and
            // website take their accent colours from resources instead.
            primeTile.BackgroundColor = Color.FromArgb("#C9FFFFFF");
            primeTile.Content = CreatePriceStack("Себестоимость", "prime");
            pricesGrid.Children.Add(primeTile);

            var retailTile = CreatePriceTile(0, 1);
            SetStaticResource(retailTile, VisualElement.BackgroundColorProperty, "AccentGreen");
            retailTile.Content = CreatePriceStack("Розница", "retail");
            pricesGrid.Children.Add(retailTile);

            var marketplaceTile = CreatePriceTile(1, 0);
            marketplaceTile.BackgroundColor = Color.FromArgb("#C9FFFFFF");
            marketplaceTile.Content = CreatePriceStack("Маркетплейсы", "marketplace");
            pricesGrid.Children.Add(marketplaceTile);

            var wholesaleTile = CreatePriceTile(1, 1);
            wholesaleTile.BackgroundColor = Color.FromArgb("#C9FFFFFF");
            wholesaleTile.Content = CreatePriceStack("Оптовая", "wholesale");
            pricesGrid.Children.Add(wholesaleTile);

            var websiteTile = CreatePriceTile(2, 0);
            // Spanning both columns makes the website tile the full width of the price grid.
            Grid.SetColumnSpan(websiteTile, 2);
            SetStaticResource(websiteTile, VisualElement.BackgroundColorProperty, "AccentYellow");
            // The caption fills the Star column and the value is right-aligned in the Auto column,
            // unlike the stacked caption and value in the other tiles.
            var websiteGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            var websiteCaption = new Label
            {
                Text = "Цена сайта",
                VerticalOptions = LayoutOptions.Center
            };
            SetStaticResource(websiteCaption, VisualElement.StyleProperty, "PriceCaptionStyle");
            websiteGrid.Children.Add(websiteCaption);
            var websiteValue = new Label();
            Grid.SetColumn(websiteValue, 1);
            // The N2 format always shows two decimals with group separators from the current
            // culture, so 1500 appears as "1,500.00 ₽" under an English culture.
            websiteValue.SetBinding(Label.TextProperty, new Binding("website", stringFormat: "{0:N2} ₽"));
            SetStaticResource(websiteValue, VisualElement.StyleProperty, "PriceValueStyle");
            websiteGrid.Children.Add(websiteValue);
            websiteTile.Content = websiteGrid;
            pricesGrid.Children.Add(websiteTile);

            infoStack.Children.Add(pricesGrid);

            // Barcode
            var barcodeBorder = new Border
            {
                Padding = new Thickness(12, 10),
                Stroke = new SolidColorBrush(Color.FromArgb("#18000000")),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) }
            };
            SetStaticResource(barcodeBorder, VisualElement.BackgroundColorProperty, "Surface");

            // Row 0 is fixed at 92 units. The image below asks for 88 units of height plus a
            // 2-unit margin above and below, which fills that row exactly.
            var barcodeGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(new GridLength(92)),
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 5
            };

            // Aspect.Fill stretches the barcode picture to the whole box, ignoring its
            // proportions, and the width is capped at 420 units on wide screens.
            var barcodeImage = new Image
            {
                Margin = new Thickness(8, 2),
                HeightRequest = 88,
                MaximumWidthRequest = 420,
                Aspect = Aspect.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            barcodeImage.SetBinding(Image.SourceProperty, new Binding("BarcodeImage"));
            barcodeGrid.Children.Add(barcodeImage);

            var barcodeLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetRow(barcodeLabel, 1);
            barcodeLabel.SetBinding(Label.TextProperty, new Binding("barcode"));
            SetStaticResource(barcodeLabel, Label.TextColorProperty, "TextPrimary");
            barcodeGrid.Children.Add(barcodeLabel);

            // As with the open badge, a transparent button added last and spanning both rows
            // covers the barcode image and its digits, so a tap on either reaches Barcode_Clicked
            // with the item as CommandParameter.
            var barcodeButton = new Button
            {
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(0)
            };
            Grid.SetRowSpan(barcodeButton, 2);
            barcodeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            barcodeButton.Pressed += OnPressed;
            barcodeButton.Released += OnReleased;
            barcodeButton.Clicked += Barcode_Clicked;
            barcodeGrid.Children.Add(barcodeButton);

            barcodeBorder.Content = barcodeGrid;
            infoStack.Children.Add(barcodeBorder);

            cardGrid.Children.Add(infoStack);
            card.Content = cardGrid;
            return card;
        });
    }

    /// <summary>
    /// Resolves a resource key in the page's Resources first, then in the application's. The out
    /// variable is shared, and the second lookup runs only when the first fails, so a page entry
    /// wins over an application entry with the same key. If Application.Current is null, the
    /// null-conditional call yields null, the comparison with true is false and the second lookup
    /// is skipped. When the key is found nowhere, nothing is set and the property keeps its default
    /// value.
    /// </summary>
    void SetStaticResource(BindableObject target, BindableProperty property, string key)
    {
        if (Resources.TryGetValue(key, out var value) ||
            Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out value) == true)
        {
            target.SetValue(property, value);
        }
    }
}
