/*
 * Builds the per-row layout for the items of a manufacturing order as a MAUI DataTemplate whose
 * controls bind to the properties of each row's ManufacturingOrderItemModel. The product and
 * category lists and the two creation commands come from the page and are shared by every row.
 * Plan fields are enabled through CanEditPlan and the actual quantity through CanEnterFact. The
 * category, name and article sections appear only when IsNewProduct is true.
 */
using System.Collections;
using System.Windows.Input;
using BrireLor.Models;

namespace BrireLor;

public partial class ManufacturingOrderPage
{
    // Riga del prodotto da fabbricare: i campi del piano seguono CanEditPlan,
    // la quantità realizzata segue CanEnterFact.
    private DataTemplate CreateOrderItemTemplate(
        IList products,
        IList categories,
        ICommand newProductCommand,
        ICommand newCategoryCommand)
    {
        // The factory lambda runs each time a row is realized, so every row gets its own controls,
        // while the captured lists and commands are the same instances across all rows.
        return new DataTemplate(() =>
        {
            var titleLabel = new Label { FontAttributes = FontAttributes.Bold };
            // The bold title and nameLabel both bind to Name; because Entry.Text binds two-way by
            // default, edits in nameEntry reach these labels when the model raises property change
            // notifications.
            titleLabel.SetBinding(Label.TextProperty, nameof(ManufacturingOrderItemModel.Name));

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, nameof(ManufacturingOrderItemModel.Name));

            var priceLabel = new Label();
            // PriceDisplay only feeds a Label, so it is read-only here and is never edited in the
            // row.
            priceLabel.SetBinding(Label.TextProperty, nameof(ManufacturingOrderItemModel.PriceDisplay));

            var newProductButton = new Button { Text = "Nuovo prodotto", Command = newProductCommand };
            // Binding.SelfPath passes the row's binding context, the item model itself, as the
            // parameter, so the shared command can tell which row asked for a new product.
            newProductButton.SetBinding(Button.CommandParameterProperty, Binding.SelfPath);
            newProductButton.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            // Every row's picker uses the same products list, and the picker shows a selection
            // only when SelectedProduct matches an element of that list.
            var productPicker = new Picker { Title = "Prodotto", ItemsSource = products };
            productPicker.SetBinding(Picker.SelectedItemProperty, nameof(ManufacturingOrderItemModel.SelectedProduct));
            productPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var newCategoryButton = new Button { Text = "Nuova categoria", Command = newCategoryCommand };
            newCategoryButton.SetBinding(Button.CommandParameterProperty, Binding.SelfPath);
            newCategoryButton.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var categoryPicker = new Picker { Title = "Categoria", ItemsSource = categories };
            categoryPicker.SetBinding(Picker.SelectedItemProperty, nameof(ManufacturingOrderItemModel.SelectedCategory));
            categoryPicker.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var categorySection = new VerticalStackLayout
            {
                Children = { newCategoryButton, categoryPicker }
            };
            // Visibility hides the category button and picker together; when they are shown, each
            // still gets its enabled state from CanEditPlan.
            categorySection.SetBinding(VisualElement.IsVisibleProperty, nameof(ManufacturingOrderItemModel.IsNewProduct));

            var nameEntry = new Entry { Placeholder = "Nome prodotto" };
            nameEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.Name));
            nameEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var nameSection = new VerticalStackLayout
            {
                Children = { nameEntry }
            };
            nameSection.SetBinding(VisualElement.IsVisibleProperty, nameof(ManufacturingOrderItemModel.IsNewProduct));

            // Keyboard.Numeric only picks the on-screen keyboard layout, so the text that reaches
            // PlannedQuantity can still be non-numeric.
            var plannedEntry = new Entry { Placeholder = "Quantità pianificata", Keyboard = Keyboard.Numeric };
            plannedEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.PlannedQuantity));
            plannedEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var actualEntry = new Entry { Placeholder = "Quantità realizzata", Keyboard = Keyboard.Numeric };
            actualEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.ActualQuantity));
            // Only this field follows CanEnterFact, so the actual quantity can stay editable after
            // the plan fields are locked, or the reverse.
            actualEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEnterFact));

            // The quantity pair has no visibility binding, so both fields appear on every row and
            // sit side by side with 8 units of spacing.
            var quantitySection = new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { plannedEntry, actualEntry }
            };

            var articleEntry = new Entry { Placeholder = "Articolo" };
            articleEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.Article));
            articleEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var articleSection = new VerticalStackLayout
            {
                Children = { articleEntry }
            };
            // Article is shown only for new products, like the category and name sections.
            articleSection.SetBinding(VisualElement.IsVisibleProperty, nameof(ManufacturingOrderItemModel.IsNewProduct));

            var aromaEntry = new Entry { Placeholder = "Aroma" };
            aromaEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.Aroma));
            aromaEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var compositionEntry = new Entry { Placeholder = "Composizione" };
            compositionEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.Composition));
            compositionEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var wickTypeEntry = new Entry { Placeholder = "Tipo stoppino" };
            wickTypeEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.WickType));
            wickTypeEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var weightEntry = new Entry { Placeholder = "Peso (g)", Keyboard = Keyboard.Numeric };
            weightEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.WeightGrams));
            weightEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var volumeEntry = new Entry { Placeholder = "Volume (ml)", Keyboard = Keyboard.Numeric };
            volumeEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.VolumeMl));
            volumeEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            var dimensionsEntry = new Entry { Placeholder = "Dimensioni" };
            dimensionsEntry.SetBinding(Entry.TextProperty, nameof(ManufacturingOrderItemModel.Dimensions));
            dimensionsEntry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));

            // The details section has no visibility binding, so aroma, composition, wick, weight,
            // volume and dimensions appear for existing products too, with only CanEditPlan
            // limiting edits.
            var detailsSection = new VerticalStackLayout
            {
                Children =
                {
                    aromaEntry,
                    compositionEntry,
                    wickTypeEntry,
                    weightEntry,
                    volumeEntry,
                    dimensionsEntry
                }
            };

            // Child order sets the vertical order: the title, the name and price row, the product
            // controls, then the sections that can be hidden, with the quantities before the
            // article and details.
            return new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    titleLabel,
                    new HorizontalStackLayout { Spacing = 8, Children = { nameLabel, priceLabel } },
                    newProductButton,
                    productPicker,
                    categorySection,
                    nameSection,
                    quantitySection,
                    articleSection,
                    detailsSection
                }
            };
        });
    }
}
