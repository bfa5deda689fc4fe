/*
 * Builds, for EmployeePage, a DataTemplate whose rows show a TabAccessSelectionModel's name and
 * group and let the user pick its access level.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using BrireLor.Models;

namespace BrireLor;

public partial class EmployeePage : ContentPage
{
    // Row layout for one tab access entry: tab name, tab group and the chosen access level.
    private static DataTemplate CreateTabAccessTemplate()
    {
        // The factory runs once per displayed item, so each row gets its own controls, and every
        // binding resolves against that item as binding context.
        return new DataTemplate(() =>
        {
            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, static (TabAccessSelectionModel model) => model.Name);

            var groupLabel = new Label();
            groupLabel.SetBinding(Label.TextProperty, static (TabAccessSelectionModel model) => model.Group);

            var levelPicker = new Picker();
            levelPicker.SetBinding(Picker.ItemsSourceProperty, static (TabAccessSelectionModel model) => model.Levels);
            // TwoWay writes the user's choice back to SelectedIndex, which indexes into Levels.
            levelPicker.SetBinding(Picker.SelectedIndexProperty, static (TabAccessSelectionModel model) => model.SelectedIndex, BindingMode.TwoWay);

            var row = new HorizontalStackLayout { Spacing = 8 };
            row.Children.Add(nameLabel);
            row.Children.Add(groupLabel);
            row.Children.Add(levelPicker);
            return row;
        });
    }
}
