/*
 * Builds one row in code: a padded grid of three equal-width columns holding a bold name above a
 * gray stock line, a centered switch, and a text entry, each bound by property name. It returns
 * the grid typed as object, so a caller must cast it to use it as a Grid.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor
{
	public partial class NewPage1 : ContentPage
	{
		private sealed partial class w
		{
			/// <summary>
			/// None of the bindings set a source, so they resolve against whatever binding context
			/// the returned grid inherits.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var rowGrid = new Grid();
				rowGrid.Padding = new Thickness(10.0, 10.0, 10.0, 10.0);
				rowGrid.ColumnSpacing = 10.0;
				// ColumnDefinition.Width = "*"
				rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
				// ColumnDefinition.Width = "*"
				rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
				// ColumnDefinition.Width = "*"
				rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

				var infoStack = new VerticalStackLayout();
				infoStack.SetValue(Grid.ColumnProperty, 0);
				var nameLabel = new Label();
				nameLabel.SetBinding(Label.TextProperty, "Name");
				nameLabel.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
				infoStack.Add(nameLabel);
				var stockLabel = new Label();
				stockLabel.SetBinding(Label.TextProperty, "Stock");
				stockLabel.SetValue(Label.TextColorProperty, Colors.Gray);
				infoStack.Add(stockLabel);
				rowGrid.Children.Add(infoStack);

				// Switch.IsToggled binds two-way by default, so toggling writes back to
				// IsSwitchToggled.
				var toggleSwitch = new Switch();
				toggleSwitch.SetValue(Grid.ColumnProperty, 1);
				toggleSwitch.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");
				toggleSwitch.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
				toggleSwitch.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
				rowGrid.Children.Add(toggleSwitch);

				// Fill stretches the entry across the whole third column, unlike the centered
				// switch.
				var textEntry = new Entry();
				textEntry.SetValue(Grid.ColumnProperty, 2);
				textEntry.SetBinding(Entry.TextProperty, "EntryText");
				textEntry.SetValue(Entry.PlaceholderProperty, "Введите текст");
				textEntry.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
				rowGrid.Children.Add(textEntry);
				return rowGrid;
			}
		}
	}
}
