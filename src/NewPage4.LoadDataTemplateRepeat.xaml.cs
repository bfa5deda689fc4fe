/*
 * Builds, in code, a three-column grid whose labels, entries and switch get their values by
 * property name from the BindingContext they are given.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Diagnostics;

namespace BrireLor;

public partial class NewPage4 : ContentPage
{
    /// <summary>
    /// Each call returns a new Grid; its bindings resolve only once a BindingContext is set.
    /// </summary>
    private object LoadDataTemplate()
    {
        var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));

        var stockLabel = new Label { TextColor = Colors.Gray };
        // stringFormat puts the Stock value into {0}, so a Stock of 5 shows the label text ending
        // in 5.
        stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));

        var costEntry = new Entry { TextColor = Colors.Gray };
        // Entry.Text binds two-way by default, so typed text is written back to EntryCost.
        costEntry.SetBinding(Entry.TextProperty, new Binding("EntryCost"));

        var details = new VerticalStackLayout
        {
            Children =
            {
                nameLabel,
                stockLabel,
                costEntry,
            }
        };
        // Without a column index every child would sit in column 0 and overlap.
        Grid.SetColumn(details, 0);

        var switchControl = new Microsoft.Maui.Controls.Switch
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(switchControl, 1);
        switchControl.SetBinding(Microsoft.Maui.Controls.Switch.IsToggledProperty, new Binding("IsSwitchToggled"));

        var textEntry = new Entry
        {
            Placeholder = "Введите текст",
            HorizontalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(textEntry, 2);
        textEntry.SetBinding(Entry.TextProperty, new Binding("EntryText"));

        // Star columns share the width equally: 330 wide, minus 20 padding and 20 spacing, leaves
        // about 96.7 per column.
        return new Grid
        {
            Padding = 10,
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition{Width = GridLength.Star},
                new ColumnDefinition{Width = GridLength.Star},
                new ColumnDefinition{Width = GridLength.Star},
            },
            Children =
                {
                    details,
                    switchControl,
                    textEntry
                }
        };
    }
}
