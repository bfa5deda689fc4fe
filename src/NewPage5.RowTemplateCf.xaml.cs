/*
 * Builds one row view in code: a three-column grid whose left column stacks a bold name, a gray
 * stock line and an editable cost field, whose middle column holds a centered switch, and whose
 * right column holds a text entry. Each control takes its value from a binding on a property path,
 * so the row shows whatever object becomes its binding context.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class NewPage5 : ContentPage
{
    private sealed partial class cf
    {
        /// <summary>
        /// Each call creates a new set of controls and returns the grid typed as object, so no two
        /// rows share views.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // All seven controls are created first, then configured and attached to their parents
            // in the order below.
            Grid grid = new Grid();
            VerticalStackLayout verticalStackLayout = new VerticalStackLayout();
            Label label = new Label();
            Label label2 = new Label();
            Entry entry = new Entry();
            Switch @switch = new Switch();
            Entry entry2 = new Entry();
            ((BindableObject)grid).SetValue(Layout.PaddingProperty, new Thickness(10.0));
            ((BindableObject)grid).SetValue(Grid.ColumnSpacingProperty, 10.0);
            // Three star columns split the width left after the 10-unit padding and two 10-unit
            // gaps evenly: a 340-wide row leaves 300, so each column is 100.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ((BindableObject)verticalStackLayout).SetValue(Grid.ColumnProperty, 0);
            ((BindableObject)label).SetBinding(Label.TextProperty, new Binding("Name"));
            ((BindableObject)label).SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
            ((Layout)verticalStackLayout).Children.Add(label);
            ((BindableObject)label2).SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));
            ((BindableObject)label2).SetValue(Label.TextColorProperty, Colors.Gray);
            ((Layout)verticalStackLayout).Children.Add(label2);
            ((BindableObject)entry).SetBinding(Entry.TextProperty, new Binding("EntryCost"));
            ((BindableObject)entry).SetValue(Entry.TextColorProperty, Colors.Gray);
            ((Layout)verticalStackLayout).Children.Add(entry);
            ((Layout)grid).Children.Add(verticalStackLayout);
            ((BindableObject)@switch).SetValue(Grid.ColumnProperty, 1);
            ((BindableObject)@switch).SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
            ((BindableObject)@switch).SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            ((BindableObject)@switch).SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            ((Layout)grid).Children.Add(@switch);
            ((BindableObject)entry2).SetValue(Grid.ColumnProperty, 2);
            ((BindableObject)entry2).SetBinding(Entry.TextProperty, new Binding("EntryText"));
            ((BindableObject)entry2).SetValue(Entry.PlaceholderProperty, "Введите текст");
            ((BindableObject)entry2).SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
            ((Layout)grid).Children.Add(entry2);
            // Entry.Text and Switch.IsToggled bind two-way by default, so edits in this row write
            // back to EntryCost, EntryText and IsSwitchToggled on the bound object.
            return grid;
        }
    }
}
