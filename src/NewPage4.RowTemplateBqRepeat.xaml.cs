/*
 * Builds and returns, as a plain object, the control tree for one row: a grid with three
 * equal-width columns. The first column holds a stack with a bold name label, a gray stock label
 * and a cost entry. The second holds a centered switch and the third a text entry. Every value
 * comes from a binding path, so the row shows whatever object becomes its binding context.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

/// <inheritdoc cref="Microsoft.Maui.Controls.ContentPage" />
public partial class NewPage4 : ContentPage
{
    private sealed partial class bq
    {
        internal object LoadDataTemplate()
        {
            var nameLabel = new Label()
            {
                FontAttributes = FontAttributes.Bold,
            };
            // The path is resolved against the row's inherited BindingContext.
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));

            var stockLabel = new Label()
            {
                TextColor = Colors.Gray,
            };
            // The stringFormat inserts the Stock value at the {0} placeholder; this binding only
            // displays the value.
            stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));

            var costEntry = new Entry()
            {
                TextColor = Colors.Gray,
            };
            // Entry.Text binds two-way by default in MAUI, so edits are written back to EntryCost.
            costEntry.SetBinding(Entry.TextProperty, new Binding("EntryCost"));

            var infoStack = new VerticalStackLayout()
            {
                Children =
                {
                    nameLabel,
                    stockLabel,
                    costEntry,
                },
            };
            // Without SetColumn, every child would default to column 0 and overlap.
            Grid.SetColumn(infoStack, 0);

            var toggleSwitch = new Switch()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // Switch.IsToggled also binds two-way by default, so toggling updates IsSwitchToggled.
            toggleSwitch.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
            Grid.SetColumn(toggleSwitch, 1);

            var textEntry = new Entry()
            {
                Placeholder = "Введите текст",
                HorizontalOptions = LayoutOptions.Fill,
            };
            textEntry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
            Grid.SetColumn(textEntry, 2);

            var rowGrid = new Grid()
            {
                Padding = new Thickness(10d),
                ColumnSpacing = 10d,
                ColumnDefinitions =
                {
                    new ColumnDefinition()
                    {
                        // All three are 1*. With a 380-wide row, padding takes 20 and the two
                        // spacings take 20, leaving 340, so each column is about 113.3.
                        Width = GridLength.Star,
                    },
                    new ColumnDefinition()
                    {
                        Width = GridLength.Star,
                    },
                    new ColumnDefinition()
                    {
                        Width = GridLength.Star,
                    },
                },
                Children =
                {
                    infoStack,
                    toggleSwitch,
                    textEntry,
                },
            };
            // Each call creates a fresh NameScope, so every row built here gets its own scope,
            // separate from the page's.
            global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(rowGrid, new global::Microsoft.Maui.Controls.Internals.NameScope());
            return rowGrid;
        }
    }
}
