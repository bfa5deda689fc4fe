/*
 * Builds one list item's controls in code: a three-column grid holding a bold name over gray stock
 * text, a centred switch and a text entry. Each control is bound by property-name path, so the
 * bindings resolve only against the data object set as the grid's binding context.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor
{
	public partial class NewPage1 : ContentPage
	{
		private sealed class ItemTemplateLoader
		{
			internal object LoadDataTemplate()
			{
				var nameLabel = new Label
				{
					FontAttributes = FontAttributes.Bold
				};
				nameLabel.SetBinding(Label.TextProperty, "Name");

				var stockLabel = new Label { TextColor = Colors.Gray };
				stockLabel.SetBinding(Label.TextProperty, "Stock");

				// левый блок
				var infoStack = new VerticalStackLayout
				{
					Children =
					{
						nameLabel,
						stockLabel,
					}
				};
				Grid.SetColumn(infoStack, 0);

				// средний блок
				var toggle = new Switch
				{
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Center
				};
				Grid.SetColumn(toggle, 1);
				// Switch toggle state and Entry text default to two-way binding, so user edits are
				// written back to the bound object.
				toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");

				var entry = new Entry
				{
					Placeholder = "Введите текст",
					HorizontalOptions = LayoutOptions.Fill
				};
				Grid.SetColumn(entry, 2);
				entry.SetBinding(Entry.TextProperty, "EntryText");

				// Three star columns split the width into equal thirds, and the earlier
				// Grid.SetColumn calls put each child in its own cell; without them all three
				// would overlap in column 0.
				return new Grid
				{
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = GridLength.Star }
					},
					Padding = 10,
					ColumnSpacing = 10,

					Children =
					{
						infoStack,
						toggle,
						entry
					}
				};
			}
		}
	}
}
