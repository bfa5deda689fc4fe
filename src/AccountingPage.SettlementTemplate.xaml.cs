/*
 * Builds the item template for settlement rows as a vertical stack of controls bound by property
 * name to each row's settlement model. The two entries write edits back to the model, while the
 * four labels only display its amount, contract, receivable and payable text.
 */
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class AccountingPage : ContentPage
{
    private static DataTemplate CreateSettlementTemplate()
    {
        // The factory runs each time the template is instantiated, so every row gets its own
        // controls.
        return new DataTemplate(() =>
        {
            var counterpartyEntry = new Entry();
            // TwoWay binding pushes typed text back into the model's property.
            counterpartyEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountingSettlementModel.CounterpartyName), BindingMode.TwoWay));

            var mainAmountLabel = new Label();
            mainAmountLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountingSettlementModel.MainAmountText)));

            var contractLabel = new Label();
            contractLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountingSettlementModel.ContractDisplay)));

            var statusEntry = new Entry();
            statusEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountingSettlementModel.Status), BindingMode.TwoWay));

            var receivableLabel = new Label();
            receivableLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountingSettlementModel.ReceivableText)));

            var payableLabel = new Label();
            payableLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountingSettlementModel.PayableText)));

            // Child order sets the top-to-bottom display order.
            return new VerticalStackLayout
            {
                counterpartyEntry,
                mainAmountLabel,
                contractLabel,
                statusEntry,
                receivableLabel,
                payableLabel
            };
        });
    }
}
