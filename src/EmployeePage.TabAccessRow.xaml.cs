/*
 * Builds in code one row of the tab access list, binding each control by property name to a
 * TabAccessSelectionModel binding context. The picker's border style comes from page resources
 * first, then application resources.
 */
using BrireLor.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor
{
    public partial class EmployeePage : ContentPage
    {
        // Row of the tab access list: tab name and group on the left, level picker on the right.
        private View CreateTabAccessItem()
        {
            var nameLabel = new Label
            {
                FontSize = 14,
                TextColor = Color.FromArgb("#3D302B")
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(TabAccessSelectionModel.Name));

            var groupLabel = new Label
            {
                FontSize = 11,
                TextColor = Color.FromArgb("#8B817B")
            };
            groupLabel.SetBinding(Label.TextProperty, nameof(TabAccessSelectionModel.Group));

            var labels = new VerticalStackLayout
            {
                Spacing = 1,
                VerticalOptions = LayoutOptions.Center
            };
            labels.Children.Add(nameLabel);
            labels.Children.Add(groupLabel);

            var pickerBorder = new Border();
            // Column 1 puts the picker on the right, and the labels stay in the default column 0.
            Grid.SetColumn(pickerBorder, 1);
            // If "Input" is missing from both dictionaries or is not a Style, `as` yields null and
            // the border keeps its default look.
            pickerBorder.Style = FindResourceValue("Input") as Style;

            var levelPicker = new Picker();
            levelPicker.SetBinding(Picker.ItemsSourceProperty, nameof(TabAccessSelectionModel.Levels));
            // TwoWay writes the user's choice back to SelectedIndex, an index into Levels.
            levelPicker.SetBinding(Picker.SelectedIndexProperty, nameof(TabAccessSelectionModel.SelectedIndex), BindingMode.TwoWay);
            pickerBorder.Content = levelPicker;

            var grid = new Grid
            {
                Padding = new Thickness(0, 5),
                ColumnSpacing = 10
            };
            // Star weights of 1.1 and 1 split the width, so with 410 units less 10 spacing the
            // labels get about 210 and the picker about 190.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.Children.Add(labels);
            grid.Children.Add(pickerBorder);
            return grid;
        }

        private object FindResourceValue(string key)
        {
            // A page entry wins over an application entry with the same key, and null comes back
            // when neither has it.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
