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
			/// Bindings carry no source, so they resolve against the row's BindingContext.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var movable = new Grid();
				movable.Padding = new Thickness(10.0, 10.0, 10.0, 10.0);
				// Three equal star columns share what padding and spacing leave: 400 wide gives
				// 400 - 20 - 20 = 360, so 120 each.
				movable.ColumnSpacing = 10.0;
				// ColumnDefinition.Width = "*"
				movable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
				// ColumnDefinition.Width = "*"
				movable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
				// ColumnDefinition.Width = "*"
				movable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

				var __ctd_VerticalStackLayout = new VerticalStackLayout();
				// Column indices must stay 0 to 2; a child without one lands in column 0 over the
				// labels.
				__ctd_VerticalStackLayout.SetValue(Grid.ColumnProperty, 0);
				var __ctd_Label = new Label();
				__ctd_Label.SetBinding(Label.TextProperty, "Name");
				__ctd_Label.SetValue(Label.FontAttributesProperty, FontAttributes.Bold);
				__ctd_VerticalStackLayout.Add(__ctd_Label);
				var __ctd_Label1 = new Label();
				__ctd_Label1.SetBinding(Label.TextProperty, "Stock");
				__ctd_Label1.SetValue(Label.TextColorProperty, Colors.Gray);
				__ctd_VerticalStackLayout.Add(__ctd_Label1);
				movable.Children.Add(__ctd_VerticalStackLayout);

				var __ctd_Switch = new Switch();
				__ctd_Switch.SetValue(Grid.ColumnProperty, 1);
				// IsToggled and Entry.Text default to two-way binding, so edits write back to the
				// row's data.
				__ctd_Switch.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");
				__ctd_Switch.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
				__ctd_Switch.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
				movable.Children.Add(__ctd_Switch);

				var __ctd_Entry = new Entry();
				__ctd_Entry.SetValue(Grid.ColumnProperty, 2);
				__ctd_Entry.SetBinding(Entry.TextProperty, "EntryText");
				__ctd_Entry.SetValue(Entry.PlaceholderProperty, "Введите текст");
				__ctd_Entry.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
				movable.Children.Add(__ctd_Entry);
				return movable;
			}
		}
	}
}
