/*
 * Builds, in code, a data template for order cards, with each label's text bound by name to a
 * property of OrderListItemModel. A status badge takes its background color from the item, several
 * optional lines hide themselves through boolean bindings, and a button passes the whole item as
 * its command parameter. The enum gives three possible results for whether the orders on the
 * server changed.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrireLor.Models;

namespace BrireLor;

public partial class ZakaziPage : ContentPage
{
    /// <summary>
    /// Unknown sits beside NotChanged and Changed, so a result can be neither changed nor
    /// unchanged.
    /// </summary>
    private enum ServerOrdersChangeStatus
    {
        NotChanged,
        Changed,
        Unknown
    }

    private static DataTemplate CreateOrderItemTemplate()
    {
        // The factory lambda runs each time a view is created, so every card gets its own
        // controls; bindings resolve against whatever BindingContext the container assigns to the
        // card.
        return new DataTemplate(() =>
        {
            // Local static helper that makes a label with Text bound to the given path; callers
            // pass nameof values, so the paths follow renames of model properties.
            static Label BoundLabel(string path)
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, path);
                return label;
            }

            var orderNumberLabel = BoundLabel(nameof(OrderListItemModel.OrderNumber));
            orderNumberLabel.FontAttributes = FontAttributes.Bold;

            var createdAtLabel = BoundLabel(nameof(OrderListItemModel.CreatedAtDisplay));

            var statusLabel = BoundLabel(nameof(OrderListItemModel.Status));
            statusLabel.TextColor = Colors.White;

            var statusBadge = new Border
            {
                Padding = new Thickness(6, 2),
                StrokeThickness = 0,
                Content = statusLabel
            };
            // The background color comes from the item, so status colors are decided in the model;
            // the label text is white whatever that color is.
            statusBadge.SetBinding(VisualElement.BackgroundColorProperty, nameof(OrderListItemModel.StatusBackgroundColor));

            var header = new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { orderNumberLabel, createdAtLabel, statusBadge }
            };

            var clientLabel = BoundLabel(nameof(OrderListItemModel.ClientDisplay));
            var phoneLabel = BoundLabel(nameof(OrderListItemModel.PhoneDisplay));
            var contractLabel = BoundLabel(nameof(OrderListItemModel.ContractDisplay));
            var sourceLabel = BoundLabel(nameof(OrderListItemModel.SourceDisplay));
            var warehouseLabel = BoundLabel(nameof(OrderListItemModel.WarehouseName));
            var paymentLabel = BoundLabel(nameof(OrderListItemModel.PaymentDisplay));
            var plannedDateLabel = BoundLabel(nameof(OrderListItemModel.PlannedDateDisplay));

            var reservationLabel = BoundLabel(nameof(OrderListItemModel.ReservationDisplay));
            // The reservation line is shown only while HasReservationTimer is true; cdek payment
            // and other comment below follow the same pattern with their own flags.
            reservationLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderListItemModel.HasReservationTimer));

            var totalAmountLabel = BoundLabel(nameof(OrderListItemModel.TotalAmountDisplay));
            totalAmountLabel.FontAttributes = FontAttributes.Bold;

            var itemsLabel = BoundLabel(nameof(OrderListItemModel.ItemsDisplay));

            var cdekPaymentLabel = BoundLabel(nameof(OrderListItemModel.CdekPaymentInfo));
            cdekPaymentLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderListItemModel.HasCdekPaymentInfo));

            var otherCommentLabel = BoundLabel(nameof(OrderListItemModel.OtherComment));
            otherCommentLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderListItemModel.HasOtherComment));

            var actionButton = new Button();
            actionButton.SetBinding(Button.TextProperty, nameof(OrderListItemModel.ActionText));
            // Binding.SelfPath makes the bound item itself the parameter, so a handler can tell
            // which order the button belongs to; this template binds no Command.
            actionButton.SetBinding(Button.CommandParameterProperty, Binding.SelfPath);

            // The card stacks the header row first, then the detail lines in a fixed order, with
            // the action button last.
            return new Border
            {
                Padding = new Thickness(10),
                Margin = new Thickness(0, 4),
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        header,
                        clientLabel,
                        phoneLabel,
                        contractLabel,
                        sourceLabel,
                        warehouseLabel,
                        paymentLabel,
                        plannedDateLabel,
                        reservationLabel,
                        totalAmountLabel,
                        itemsLabel,
                        cdekPaymentLabel,
                        otherCommentLabel,
                        actionButton
                    }
                }
            };
        });
    }
}
