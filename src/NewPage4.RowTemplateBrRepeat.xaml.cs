/*
 * Builds one item row as a three-column grid whose controls bind to properties of the row's
 * BindingContext. Column 0 stacks the name, stock and cost, column 1 holds a switch, and column 2
 * holds a free-text entry.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class NewPage4 : ContentPage
{
	private sealed partial class br
	{
		/// <summary>
		/// Each call creates new controls, so no two returned grids share an instance.
		/// </summary>
		internal object LoadDataTemplate()
		{
			Grid grid = new Grid
			{
				Padding = new Thickness(10d),
				ColumnSpacing = 10d
			};
			// Three Star columns split the width equally. At 300 wide, minus 20 for padding and 20
			// for the two gaps, each column gets about 86.7.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			VerticalStackLayout infoLayout = new VerticalStackLayout();
			Grid.SetColumn(infoLayout, 0);

			Label nameLabel = new Label
			{
				FontAttributes = FontAttributes.Bold
			};
			nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
			infoLayout.Children.Add(nameLabel);

			Label stockLabel = new Label
			{
				TextColor = Colors.Gray
			};
			// The format applies only when displaying, so a Stock of 5 appears as "Остаток: 5".
			stockLabel.SetBinding(Label.TextProperty, new Binding("Stock", stringFormat: "Остаток: {0}"));
			infoLayout.Children.Add(stockLabel);

			Entry costEntry = new Entry
			{
				TextColor = Colors.Gray
			};
			// Entry.Text binds TwoWay by default, so user edits write back to EntryCost.
			costEntry.SetBinding(Entry.TextProperty, new Binding("EntryCost"));
			infoLayout.Children.Add(costEntry);

			grid.Children.Add(infoLayout);

			Switch toggle = new Switch
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(toggle, 1);
			toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSwitchToggled"));
			grid.Children.Add(toggle);

			Entry textEntry = new Entry
			{
				Placeholder = "Введите текст",
				HorizontalOptions = LayoutOptions.Fill
			};
			Grid.SetColumn(textEntry, 2);
			textEntry.SetBinding(Entry.TextProperty, new Binding("EntryText"));
			grid.Children.Add(textEntry);

			return grid;
		}
	}
}
