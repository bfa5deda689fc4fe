/*
 * Builds in code the DataTemplate for one receipt item: a white rounded card whose left side shows
 * the item's Name and Category above a "quantity x price = sum" row, and whose right side holds a
 * red delete block. Every binding path resolves against the item set as each row's BindingContext.
 * The quantity, price and delete buttons each bind their CommandParameter to that item and send
 * their events to handlers on this page, so those handlers can tell which row was touched.
 */
using Microsoft.Maui.Controls.Shapes;
using BrireLor.Services;

namespace BrireLor;

public partial class AddOtgruzka : ContentPage
{
	private DataTemplate CreateItemTemplate()
	{
		// The factory lambda builds a fresh control tree each time the template is instantiated,
		// so every row gets its own buttons and its own handler subscriptions.
		return new DataTemplate(() =>
		{
			var outerGrid = new Grid
			{
				BackgroundColor = Colors.Transparent,
				Margin = new Thickness(3),
				Padding = new Thickness(5)
			};

			var card = new Border
			{
				StrokeThickness = 0.5,
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) },
				BackgroundColor = Colors.White,
				Stroke = Brush.White,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill,
				Margin = new Thickness(5),
				Shadow = new Shadow
				{
					Brush = Brush.White,
					Opacity = 0.25f,
					Offset = new Point(0, 5),
					Radius = 10f
				}
			};

			// The 7:3 star columns split the card width; for example 300 units wide gives 210 to
			// the text and amounts and 90 to the delete block. The two Auto rows hold the title
			// block and the amounts row.
			var cardGrid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(new GridLength(7, GridUnitType.Star)),
					new ColumnDefinition(new GridLength(3, GridUnitType.Star))
				},
				RowDefinitions =
				{
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)
				},
				Margin = new Thickness(5),
				Padding = new Thickness(5),
				BackgroundColor = Colors.Transparent
			};

			var titleGrid = new Grid
			{
				BackgroundColor = Colors.Transparent,
				RowDefinitions =
				{
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)
				}
			};
			// Attached Grid positions can be set before the child is added; they take effect once
			// titleGrid joins cardGrid.
			Grid.SetRow(titleGrid, 0);
			Grid.SetColumn(titleGrid, 0);

			var nameLabel = new Label
			{
				TextColor = Colors.Black,
				FontAttributes = FontAttributes.Bold,
				FontSize = 15
			};
			nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
			Grid.SetRow(nameLabel, 0);
			titleGrid.Children.Add(nameLabel);

			var categoryLabel = new Label
			{
				TextColor = Colors.Black,
				FontAttributes = FontAttributes.Italic,
				FontSize = 13
			};
			categoryLabel.SetBinding(Label.TextProperty, new Binding("Category"));
			Grid.SetRow(categoryLabel, 1);
			titleGrid.Children.Add(categoryLabel);

			cardGrid.Children.Add(titleGrid);

			// The Star columns hold quantity, price and sum and share the leftover width equally.
			// The Auto columns fit the "x" and "=" signs.
			var amountGrid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star)
				},
				BackgroundColor = Colors.Transparent
			};
			Grid.SetRow(amountGrid, 1);
			Grid.SetColumn(amountGrid, 0);

			var quantityButton = new Button
			{
				TextColor = Colors.Black,
				FontAttributes = FontAttributes.Bold,
				FontSize = 13,
				BackgroundColor = Colors.Transparent,
				BorderColor = Colors.Black,
				BorderWidth = 1,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(quantityButton, 0);
			// The string format appends a unit suffix to the number, so the button text follows
			// Quantity whenever the item raises a change for it.
			quantityButton.SetBinding(Button.TextProperty, new Binding("Quantity", stringFormat: "{0} шт"));
			// The path "." binds the whole row item rather than one property, so a handler can
			// read the touched item from the button's CommandParameter.
			quantityButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			quantityButton.Clicked += Button_Clicked;
			amountGrid.Children.Add(quantityButton);

			var timesLabel = new Label
			{
				Text = "x",
				TextColor = Colors.Black,
				FontSize = 13,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(timesLabel, 1);
			amountGrid.Children.Add(timesLabel);

			var priceButton = new Button
			{
				TextColor = Colors.Black,
				FontAttributes = FontAttributes.Bold,
				FontSize = 13,
				BackgroundColor = Colors.Transparent,
				BorderColor = Colors.Black,
				BorderWidth = 1,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(priceButton, 2);
			// The price button is wired the same way as the quantity button, but its clicks go to
			// a separate handler.
			priceButton.SetBinding(Button.TextProperty, new Binding("Price", stringFormat: "{0} руб"));
			priceButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			priceButton.Clicked += Button_Clicked_1;
			amountGrid.Children.Add(priceButton);

			var equalsLabel = new Label
			{
				Text = "=",
				TextColor = Colors.Black,
				FontSize = 13,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(equalsLabel, 3);
			amountGrid.Children.Add(equalsLabel);

			var sumLabel = new Label
			{
				TextColor = Colors.Black,
				FontAttributes = FontAttributes.Bold,
				FontSize = 13,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(sumLabel, 4);
			// Sum is shown in a Label, not a Button, so unlike quantity and price it cannot be
			// tapped; it only shows whatever the item reports.
			sumLabel.SetBinding(Label.TextProperty, new Binding("Sum", stringFormat: "{0} руб"));
			amountGrid.Children.Add(sumLabel);

			cardGrid.Children.Add(amountGrid);

			var deleteBorder = new Border
			{
				StrokeThickness = 0,
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) },
				BackgroundColor = Colors.Red,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 45,
				Margin = new Thickness(5),
				Shadow = new Shadow
				{
					Brush = Brush.White,
					Opacity = 0.25f,
					Offset = new Point(0, 5),
					Radius = 10f
				}
			};
			Grid.SetColumn(deleteBorder, 1);
			Grid.SetRow(deleteBorder, 0);
			// Spanning both rows puts the delete block beside the title and the amounts, centered
			// vertically within the card's full height.
			Grid.SetRowSpan(deleteBorder, 2);

			var deleteGrid = new Grid
			{
				BackgroundColor = Colors.Transparent,
				Padding = new Thickness(3)
			};

			var deleteImage = new Image
			{
				Source = ImageSource.FromFile("delete_icon.png"),
				BackgroundColor = Colors.Transparent,
				Aspect = Aspect.AspectFit,
				Margin = new Thickness(2)
			};
			deleteGrid.Children.Add(deleteImage);

			// The button is added after the image in the same cell, so it is drawn on top of the
			// image and fills the cell. Its transparent background lets the icon show through
			// while the button receives the taps.
			var deleteButton = new Button
			{
				BackgroundColor = Colors.Transparent,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill
			};
			deleteButton.Clicked += Button_Clicked_2;
			deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
			// Pressed and Released are wired in addition to Clicked, so the page's OnPressed and
			// OnReleased handlers run as the delete button is pressed and released.
			deleteButton.Pressed += OnPressed;
			deleteButton.Released += OnReleased;
			deleteGrid.Children.Add(deleteButton);

			deleteBorder.Content = deleteGrid;
			cardGrid.Children.Add(deleteBorder);

			card.Content = cardGrid;
			outerGrid.Children.Add(card);

			return outerGrid;
		});
	}

}
