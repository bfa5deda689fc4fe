/*
 * Builds the row template for a product list: a grid with the name, stock and cost stacked in the
 * first column, a switch in the second and a text entry in the third, all bound by property name
 * to the item each row shows.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class NewPage5 : ContentPage
{
	/// <summary>
	/// The lambda runs once per created row, so each item gets its own controls.
	/// </summary>
	private static DataTemplate CreateProductTemplate() => new DataTemplate(() =>
	{
		// Three Star columns share the width equally.
		Grid grid = new Grid()
		{
			Padding = new Thickness (10),
			ColumnSpacing = 10,
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star}
			}
		};

		Label mylabel = new Label { FontAttributes = FontAttributes.Bold };
		mylabel.SetBinding(Label.TextProperty, "Name");

		Label Stocklabel = new Label { TextColor = Colors.Gray};
		// The Stock value fills the {0} slot, so a Stock of 5 shows the prefix followed by 5.
		Stocklabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));

		Entry EntryCostlabel = new Entry { TextColor = Colors.Gray};
		EntryCostlabel.SetBinding(Entry.TextProperty, "EntryCost");

		VerticalStackLayout stack = new VerticalStackLayout { Children =
		{
			mylabel,
			Stocklabel,
			EntryCostlabel,
		}};
		Grid.SetColumn(stack, 0);
		grid.Children.Add(stack);

		Switch toggle = new Switch { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center};
		// Switch and Entry bindings default to two-way, so user edits write back to the item's
		// properties.
		toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");
		Grid.SetColumn(toggle, 1);
		grid.Children.Add(toggle);

		Entry entry = new Entry {Placeholder = "Введите текст", HorizontalOptions= LayoutOptions.Fill};
		entry.SetBinding(Entry.TextProperty, "EntryText");
		Grid.SetColumn(entry, 2);
		grid.Children.Add(entry);

		return grid;
	});
}
