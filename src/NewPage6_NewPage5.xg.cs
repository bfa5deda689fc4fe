/*
 * Builds in code the view for one product row of NewPage5: a grid of three equal columns. The left
 * column stacks the name, the stock count and a cost entry, the middle holds a switch and the
 * right a text entry. Each control binds by property name to whatever object becomes the row's
 * binding context.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#nullable disable
namespace BrireLor
{
  public partial class NewPage5 : ContentPage
  {
    private sealed class ProductRowTemplate
    {
      /// <summary>
      /// Creates a new control tree on every call, so no two rows share controls.
      /// </summary>
      internal object LoadDataTemplate()
      {
        Label nameLabel = new Label() { FontAttributes = FontAttributes.Bold };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));

        Label stockLabel = new Label() { TextColor = Colors.Gray };
        // The Stock value fills the {0} slot after the fixed prefix, so a stock of 5 shows as the
        // prefix followed by 5.
        stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));

        Entry costEntry = new Entry() { TextColor = Colors.Gray };
        // Entry text binds two-way by default, so typed cost edits write back to EntryCost.
        costEntry.SetBinding(Entry.TextProperty, new Binding("EntryCost"));

        VerticalStackLayout infoLayout = new VerticalStackLayout()
        {
          Children = {
            nameLabel,
            stockLabel,
            costEntry
          }
        };
        // Without this column assignment, all three children would default to column 0 and
        // overlap.
        Grid.SetColumn(infoLayout, 0);

        Switch toggle = new Switch()
        {
          HorizontalOptions = LayoutOptions.Center,
          VerticalOptions = LayoutOptions.Center
        };
        toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
        Grid.SetColumn(toggle, 1);

        Entry textEntry = new Entry()
        {
          Placeholder = "Введите текст",
          HorizontalOptions = LayoutOptions.Fill
        };
        textEntry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
        Grid.SetColumn(textEntry, 2);

        // Star columns share the width left after padding and spacing: at 360 wide, 360 - 20 - 20
        // = 320, about 106.7 per column.
        return new Grid()
        {
          Padding = new Thickness(10.0),
          ColumnDefinitions = {
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star)
          },
          ColumnSpacing = 10.0,
          Children = {
            infoLayout,
            toggle,
            textEntry
          }
        };
      }
    }
  }
}
