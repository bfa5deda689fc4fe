/*
 * Builds, in code, the visual tree of one order card: a styled border around a vertical stack. The
 * stack holds a header with the number, creation time and a status chip, then client details, two
 * tinted source and warehouse tiles, and a payment and total summary. Optional delivery-payment
 * and comment lines and an action button come last. Every label binds by property name to
 * OrderListItemModel, so its values come from whatever item becomes the card's binding context.
 * LoadDataTemplate reads styles through FindResource, which checks the page first and then the
 * application, and both need root set before the first call.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using BrireLor.Models;

namespace BrireLor;

public partial class ZakaziPage
{
    /// <summary>
    /// Строит дерево элементов карточки заказа
    /// </summary>
    private sealed partial class OrderCardTemplate
    {
        /// <summary>
        /// Fixed palette shared by all cards; these colors are set directly, not looked up in
        /// resources, so changing resource dictionaries does not affect them.
        /// </summary>
        private static readonly Color DarkTextColor = Color.FromArgb("#3D302B");
        private static readonly Color MutedTextColor = Color.FromArgb("#796E68");
        private static readonly Color SourceBackgroundColor = Color.FromArgb("#E6F6F8");
        private static readonly Color WarehouseBackgroundColor = Color.FromArgb("#F8F0D6");
        private static readonly Color ReservationTextColor = Color.FromArgb("#C45B4E");
        private static readonly Color DeliveryPaymentTextColor = Color.FromArgb("#7F5830");

        /// <summary>
        /// The page whose resources style the card and whose handler opens the order.
        /// </summary>
        internal ZakaziPage root;

        /// <summary>
        /// Creates a new, unshared element tree on each call and returns its outer border. No
        /// Binding here sets a Source, so each resolves against the BindingContext the card
        /// inherits. If root is null, the first FindResource call throws NullReferenceException. A
        /// key whose value is not a Style makes the cast throw InvalidCastException, while a
        /// missing key just leaves Style null.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var cardBorder = new Border
            {
                Style = (Style)FindResource("CardStyle"),
                Margin = new Thickness(5d, 6d)
            };
            var cardStack = new VerticalStackLayout { Spacing = 12d };

            // The Auto column sizes to the status chip and the Star column gives the title stack
            // all remaining width, so the chip keeps its natural width at the right edge.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10d
            };

            var titleStack = new VerticalStackLayout { Spacing = 2d };
            var orderNumberLabel = new Label
            {
                FontSize = 20d,
                FontAttributes = FontAttributes.Bold,
                TextColor = DarkTextColor
            };
            // Binding paths use nameof, so renaming a model property breaks the build instead of
            // silently leaving the label empty.
            orderNumberLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.OrderNumber)));
            titleStack.Children.Add(orderNumberLabel);

            var createdAtLabel = new Label
            {
                FontSize = 12d,
                TextColor = MutedTextColor
            };
            createdAtLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.CreatedAtDisplay)));
            titleStack.Children.Add(createdAtLabel);
            // Added without Grid.SetColumn, so the title stack sits in the default column 0.
            headerGrid.Children.Add(titleStack);

            var statusChip = new Border
            {
                StrokeThickness = 0d,
                Padding = new Thickness(2d),
                VerticalOptions = LayoutOptions.Start,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12d) }
            };
            // Column 1 is the Auto column, so the chip is sized by its label text.
            Grid.SetColumn(statusChip, 1);
            // The chip's background is bound per item, so each status can carry its own color from
            // the model.
            statusChip.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(OrderListItemModel.StatusBackgroundColor)));
            var statusLabel = new Label
            {
                Style = (Style)FindResource("ChipLabelStyle")
            };
            statusLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.Status)));
            statusChip.Content = statusLabel;
            headerGrid.Children.Add(statusChip);
            cardStack.Children.Add(headerGrid);

            var clientStack = new VerticalStackLayout { Spacing = 3d };
            var clientLabel = new Label
            {
                FontSize = 17d,
                FontAttributes = FontAttributes.Bold,
                TextColor = DarkTextColor
            };
            clientLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.ClientDisplay)));
            clientStack.Children.Add(clientLabel);

            var phoneLabel = new Label
            {
                FontSize = 13d,
                TextColor = MutedTextColor
            };
            phoneLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.PhoneDisplay)));
            clientStack.Children.Add(phoneLabel);

            var contractLabel = new Label
            {
                FontSize = 13d,
                TextColor = MutedTextColor
            };
            contractLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.ContractDisplay)));
            clientStack.Children.Add(contractLabel);
            cardStack.Children.Add(clientStack);

            // Two equal Star columns split the row evenly: on a grid 300 wide with spacing 8, each
            // tile gets (300 - 8) / 2 = 146.
            var infoGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 8d
            };

            // No stroke with 12-unit rounded corners makes the tile show only its fill color.
            var sourceBorder = new Border
            {
                BackgroundColor = SourceBackgroundColor,
                StrokeThickness = 0d,
                Padding = new Thickness(10d, 8d),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12d) }
            };
            var sourceStack = new VerticalStackLayout { Spacing = 1d };
            sourceStack.Children.Add(new Label
            {
                Text = "Источник",
                FontSize = 10d,
                TextColor = MutedTextColor
            });
            // TailTruncation keeps the value on one line and ends it with an ellipsis when it is
            // wider than the half-width tile.
            var sourceLabel = new Label
            {
                FontSize = 13d,
                FontAttributes = FontAttributes.Bold,
                TextColor = DarkTextColor,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            sourceLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.SourceDisplay)));
            sourceStack.Children.Add(sourceLabel);
            sourceBorder.Content = sourceStack;
            infoGrid.Children.Add(sourceBorder);

            var warehouseBorder = new Border
            {
                BackgroundColor = WarehouseBackgroundColor,
                StrokeThickness = 0d,
                Padding = new Thickness(10d, 8d),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12d) }
            };
            // Column 1 puts the warehouse tile beside the source tile, which stays in column 0.
            Grid.SetColumn(warehouseBorder, 1);
            var warehouseStack = new VerticalStackLayout { Spacing = 1d };
            warehouseStack.Children.Add(new Label
            {
                Text = "Склад",
                FontSize = 10d,
                TextColor = MutedTextColor
            });
            var warehouseLabel = new Label
            {
                FontSize = 13d,
                FontAttributes = FontAttributes.Bold,
                TextColor = DarkTextColor,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            warehouseLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.WarehouseName)));
            warehouseStack.Children.Add(warehouseLabel);
            warehouseBorder.Content = warehouseStack;
            infoGrid.Children.Add(warehouseBorder);
            cardStack.Children.Add(infoGrid);

            // The Auto column fits the total and item count; the payment stack on the left takes
            // the remaining width.
            var summaryGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10d
            };

            var paymentStack = new VerticalStackLayout { Spacing = 3d };
            var paymentLabel = new Label
            {
                FontSize = 13d,
                TextColor = DarkTextColor
            };
            paymentLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.PaymentDisplay)));
            paymentStack.Children.Add(paymentLabel);

            var plannedDateLabel = new Label
            {
                FontSize = 12d,
                TextColor = MutedTextColor
            };
            plannedDateLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.PlannedDateDisplay)));
            paymentStack.Children.Add(plannedDateLabel);

            // Reservation text uses its own color so it stands apart from the muted lines above
            // it.
            var reservationLabel = new Label
            {
                FontSize = 12d,
                TextColor = ReservationTextColor
            };
            reservationLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.ReservationDisplay)));
            // Visibility follows HasReservationTimer rather than the text, so when the flag is
            // false the label collapses out of the stack whatever ReservationDisplay holds.
            reservationLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(OrderListItemModel.HasReservationTimer)));
            paymentStack.Children.Add(reservationLabel);
            summaryGrid.Children.Add(paymentStack);

            // End alignment keeps the total block pinned to the right edge of its Auto column.
            var totalStack = new VerticalStackLayout
            {
                Spacing = 1d,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetColumn(totalStack, 1);
            var totalLabel = new Label
            {
                FontSize = 21d,
                FontAttributes = FontAttributes.Bold,
                TextColor = DarkTextColor,
                HorizontalTextAlignment = TextAlignment.End
            };
            totalLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.TotalAmountDisplay)));
            totalStack.Children.Add(totalLabel);

            var itemsLabel = new Label
            {
                FontSize = 11d,
                TextColor = MutedTextColor,
                HorizontalTextAlignment = TextAlignment.End
            };
            itemsLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.ItemsDisplay)));
            totalStack.Children.Add(itemsLabel);
            summaryGrid.Children.Add(totalStack);
            cardStack.Children.Add(summaryGrid);

            // Added straight to the card stack, not the summary grid, so it spans the full card
            // width.
            var cdekPaymentLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12d,
                TextColor = DeliveryPaymentTextColor
            };
            cdekPaymentLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.CdekPaymentInfo)));
            // Shown only when HasCdekPaymentInfo is true, independent of whether CdekPaymentInfo
            // is empty.
            cdekPaymentLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(OrderListItemModel.HasCdekPaymentInfo)));
            cardStack.Children.Add(cdekPaymentLabel);

            // Up to two lines of comment are shown; longer text is cut with an ellipsis at the end
            // of the second line.
            var commentLabel = new Label
            {
                MaxLines = 2,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 12d,
                TextColor = MutedTextColor
            };
            commentLabel.SetBinding(Label.TextProperty, new Binding(nameof(OrderListItemModel.OtherComment)));
            // Hidden when HasOtherComment is false, so cards without a comment take no room for
            // it.
            commentLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(OrderListItemModel.HasOtherComment)));
            cardStack.Children.Add(commentLabel);

            var actionButton = new Button
            {
                Style = (Style)FindResource("PrimaryButtonStyle")
            };
            // The button caption is bound, so each item decides its own action wording.
            actionButton.SetBinding(Button.TextProperty, new Binding(nameof(OrderListItemModel.ActionText)));
            // Path "." binds the parameter to the whole BindingContext, the order item itself, so
            // the single shared handler can tell which card was pressed.
            actionButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            // Every call subscribes the page's handler on its new button, reaching it through
            // root, which must already be set.
            actionButton.Clicked += root.OpenOrderButton_Clicked;
            cardStack.Children.Add(actionButton);

            // The border gets its content only after the stack is fully built, and is returned as
            // the template's root element.
            cardBorder.Content = cardStack;
            return cardBorder;
        }

        /// <summary>
        /// Returns the first match for key, checking the page's resources before the application's,
        /// so a page entry overrides an application entry with the same key.
        /// </summary>
        private object FindResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            // The null check makes the lookup fall through to return null instead of throwing when
            // no application is current.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // A null result leaves the caller's Style unset rather than failing the build of the
            // card.
            return null;
        }
    }
}
