/*
 * Builds in code the view for one row of a data template: a three-column grid whose controls bind
 * by property name to whatever item becomes the row's BindingContext. A details stack goes in
 * column 0, a switch in column 1 and a text entry in column 2.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class NewPage5 : ContentPage
{
	private sealed partial class cc
	{
		internal object LoadDataTemplate()
		{
			var root = new Grid
			{
				Padding = new Thickness(10),
				ColumnSpacing = 10
			};
			// Three equal star columns split the width left after padding and spacing into thirds.
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			var details = new VerticalStackLayout();
			Grid.SetColumn(details, 0);

			var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
			nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
			details.Children.Add(nameLabel);

			var stockLabel = new Label { TextColor = Colors.Gray };
			// The Stock value replaces {0}, so the label shows the prefix followed by the number.
			stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));
			details.Children.Add(stockLabel);

			var costEntry = new Entry { TextColor = Colors.Gray };
			// Entry.Text binds two-way by default, so typed text is written back to EntryCost on
			// the bound item.
			costEntry.SetBinding(Entry.TextProperty, new Binding("EntryCost"));
			details.Children.Add(costEntry);

			root.Children.Add(details);

			var toggle = new Switch
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(toggle, 1);
			toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
			root.Children.Add(toggle);

			var textEntry = new Entry
			{
				Placeholder = "Введите текст",
				HorizontalOptions = LayoutOptions.Fill
			};
			Grid.SetColumn(textEntry, 2);
			textEntry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
			root.Children.Add(textEntry);

			// Each call builds a new grid, so each row gets its own controls.
			return root;
		}
	}
}
