using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrireLor;

/// <summary>
/// Represents a page that allows users to input and submit product data, including candle information and product
/// categories.
/// </summary>
/// <remarks>This page is designed for managing and entering data related to candles and other product types. It
/// provides input fields for candle parameters and a picker for selecting product categories.</remarks>
public partial class NewPage1 : ContentPage
{
	private Grid dataSvechi;
	private Entry naimenov;
	private Entry kolvov;
	private Picker Categor;
	private CollectionView VoskView;
	private CollectionView OtdushkiView;
	private CollectionView ConteinerView;
	private CollectionView FitilView;
	private CollectionView UpackView;
	private CollectionView EticView;
	private CollectionView InoeView;

	/// <summary>
	/// Builds the page layout: section buttons, the candle data grid and the category lists.
	/// </summary>
	private void InitializeComponent()
	{
		var layout = new StackLayout { Orientation = StackOrientation.Vertical };

		layout.Children.Add(CreateSectionButton("Данные свечи"));

		dataSvechi = new Grid
		{
			Padding = new Thickness(5),
			IsVisible = false
		};
		dataSvechi.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		dataSvechi.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		dataSvechi.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		dataSvechi.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		naimenov = new Entry
		{
			BackgroundColor = Colors.White,
			TextColor = Colors.Black,
			Placeholder = "Введите наименование",
			PlaceholderColor = Colors.Gray,
			HorizontalOptions = LayoutOptions.Fill,
			Margin = new Thickness(5, 5, 5, 5)
		};
		Grid.SetColumn(naimenov, 0);
		Grid.SetColumnSpan(naimenov, 2);
		Grid.SetRow(naimenov, 0);
		dataSvechi.Children.Add(naimenov);

		kolvov = new Entry
		{
			BackgroundColor = Colors.White,
			TextColor = Colors.Black,
			Placeholder = "Введите количество",
			PlaceholderColor = Colors.Gray,
			HorizontalOptions = LayoutOptions.Fill,
			Margin = new Thickness(5, 5, 5, 5)
		};
		Grid.SetColumn(kolvov, 0);
		Grid.SetRow(kolvov, 1);
		dataSvechi.Children.Add(kolvov);

		Categor = new Picker
		{
			BackgroundColor = Colors.White,
			TextColor = Colors.Black,
			Title = "Категория",
			HorizontalOptions = LayoutOptions.FillAndExpand,
			Margin = new Thickness(5, 5, 5, 5)
		};
		Grid.SetColumn(Categor, 1);
		Grid.SetRow(Categor, 1);
		Categor.Items.Add("контейнерные свечи");
		Categor.Items.Add("автомобильный парфюм");
		Categor.Items.Add("мелтсы");
		Categor.Items.Add("формовые свечи");
		Categor.Items.Add("диффузоры");
		dataSvechi.Children.Add(Categor);

		layout.Children.Add(dataSvechi);

		layout.Children.Add(CreateSectionButton("Воск"));
		VoskView = CreateItemsView(new VoskItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(VoskView);

		layout.Children.Add(CreateSectionButton("Отдушки"));
		OtdushkiView = CreateItemsView(new OtdushkiItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(OtdushkiView);

		layout.Children.Add(CreateSectionButton("Контейнеры"));
		ConteinerView = CreateItemsView(new ConteinerItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(ConteinerView);

		layout.Children.Add(CreateSectionButton("Фитили"));
		FitilView = CreateItemsView(new FitilItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(FitilView);

		layout.Children.Add(CreateSectionButton("Упаковка"));
		UpackView = CreateItemsView(new UpackItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(UpackView);

		layout.Children.Add(CreateSectionButton("Этикетки"));
		EticView = CreateItemsView(new EticItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(EticView);

		layout.Children.Add(CreateSectionButton("Иное"));
		InoeView = CreateItemsView(new InoeItemTemplate { root = this }.LoadDataTemplate);
		layout.Children.Add(InoeView);

		var addButton = new Button
		{
			Text = "Добавить",
			TextColor = Colors.Black,
			Margin = new Thickness(3)
		};
		addButton.Clicked += Button_Clicked_1;
		addButton.BackgroundColor = Colors.CornflowerBlue;
		layout.Children.Add(addButton);

		var scroll = new ScrollView { Content = layout };
		Content = scroll;
	}

	/// <summary>
	/// Creates a section toggle button.
	/// </summary>
	private Button CreateSectionButton(string text)
	{
		var button = new Button
		{
			Text = text,
			Margin = new Thickness(3),
			BackgroundColor = Colors.MistyRose,
			TextColor = Colors.Black
		};
		// Every section button shares one handler, so that handler has to tell sections apart by
		// the clicked button's text.
		button.Clicked += Button_Clicked;
		return button;
	}

	/// <summary>
	/// Creates a hidden list bound to the data items.
	/// </summary>
	private static CollectionView CreateItemsView(Func<object> loadTemplate)
	{
		var view = new CollectionView { SelectionMode = SelectionMode.Single };
		// The "DataItems" path is resolved against the page's binding context, which is inherited
		// from the page, so every list shows the same source.
		view.SetBinding(ItemsView.ItemsSourceProperty, new Binding("DataItems"));
		// Lists start hidden; the section buttons reveal them, and the visibility of the "other"
		// list later decides which payload the candle save sends.
		view.IsVisible = false;
		// The template factory runs once per realised item, so each row gets its own view
		// instance.
		view.ItemTemplate = new DataTemplate(loadTemplate);
		return view;
	}

	private static string EscapeJson(string text)
	{
		return JsonEncodedText.Encode(text ?? "", JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();
	}

	/// <summary>
	/// The quantity as a JSON number, or null when the text holds no number (an empty field, as
	/// after every save).
	/// </summary>
	private static string JsonNumber(string text)
	{
		return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var number)
			? number.ToString(CultureInfo.InvariantCulture) : "null";
	}

	/// <summary>
	/// Performs external API interaction to save candle date item data uppon "Добавить" click.
	/// </summary>
    private async Task DataSpingo()
	{
		// The empty string is always replaced by one of the two branches below.
		var json = "";

		// The payload shape depends on which list is open: when the "other" list is visible, the
		// entry is sent flat with the category given as the text "null"; otherwise the candle
		// fields are nested under a "dataSvechi" object.
		if (InoeView.IsVisible) {
			// The quantity goes in as a JSON number, or null when the field holds no number.
			json = $@"{{
				""poluch"": false,
				""candleIsADate"": true,
				""params"": {{
					""category"": ""null"",
					""name"": ""{EscapeJson(naimenov.Text)}"",
					""quantity"": {JsonNumber(kolvov.Text)}
				    }}
				}}";
		} else {
			// The category is the text of the chosen picker entry; with none chosen it goes empty,
			// as in the other sections.
			json = $@"{{
				""poluch"": false,
				""candleIsADate"": true,
				""params"": {{
					""dataSvechi"": {{
						""category"": ""{Categor.SelectedItem}"",
						""name"": ""{EscapeJson(naimenov.Text)}"",
						""quantity"": {JsonNumber(kolvov.Text)}
						}}
					}}
				}}";
		}

		// The body is sent as UTF-8 with a JSON content type, so Cyrillic names and categories
		// reach the service unchanged.
		var cont = new StringContent(json, Encoding.UTF8, "application/json");
		// The response is awaited but never inspected, so the confirmation below appears whatever
		// status the service returns.
		var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

		// The fields are cleared only after the send completes, and they are cleared even when the
		// service rejects the entry.
		naimenov.Text = null;
		kolvov.Text = null;

		// The alert is awaited so the method finishes only after the user dismisses it.
		await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");
	}

	/// <summary>
	/// Performs external API interaction to save otdushka item data uppon "Добавить" click.
	/// </summary>
    private async Task OtdSpingo()
    {
        // The category is the selected item's string form, written as is; with nothing selected
        // the interpolation yields an empty string.
        var json = $@"{{
			""poluch"": false,
			""candleIsADate"": false,
			""params"": {{
				""category"": ""{OtdushkiView.SelectedItem}"",
				""name"": ""{EscapeJson(naimenov.Text)}"",
				""quantity"": {JsonNumber(kolvov.Text)}
				}}
			}}";

        var cont = new StringContent(json, Encoding.UTF8, "application/json");
        // The request targets a service on the local machine at port 6000, so that service must be
        // running for the save to go through.
        var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

        // The name and quantity fields are shared by every section, so clearing them resets the
        // form for the next entry.
        naimenov.Text = null;
        kolvov.Text = null;

        await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");

    }

	/// <summary>
	/// Performs external API interaction to save voska item data uppon "Добавить" click.
	/// </summary>
    private async Task VoskSpingo()
    {
        var json = $@"{{
			""poluch"": false,
			""candleIsADate"": false,
			""params"": {{
				""category"": ""{VoskView.SelectedItem}"",
				""name"": ""{EscapeJson(naimenov.Text)}"",
				""quantity"": {JsonNumber(kolvov.Text)}
				}}
			}}";

        var cont = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

        naimenov.Text = null;
        kolvov.Text = null;

        await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");

    }

	/// <summary>
	/// Performs external API interaction to save fitil item data uppon "Добавить" click.
	/// </summary>
    private async Task FitSpingo()
    {
        var json = $@"{{
			""poluch"": false,
			""candleIsADate"": false,
			""params"": {{
				""category"": ""{FitilView.SelectedItem}"",
				""name"": ""{EscapeJson(naimenov.Text)}"",
				""quantity"": {JsonNumber(kolvov.Text)}
				}}
			}}";

        var cont = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

        naimenov.Text = null;
        kolvov.Text = null;

        await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");

    }

	/// <summary>
	/// Performs external API interaction to save packeging item data uppon "Добавить" click.
	/// </summary>
    private async Task UpakSpingo()
    {
        var json = $@"{{
			""poluch"": false,
			""candleIsADate"": false,
			""params"": {{
				""category"": ""{UpackView.SelectedItem}"",
				""name"": ""{EscapeJson(naimenov.Text)}"",
				""quantity"": {JsonNumber(kolvov.Text)}
				}}
			}}";

        var cont = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

        naimenov.Text = null;
        kolvov.Text = null;

        await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");

    }

	/// <summary>
	/// Performs external API interaction to save etics item data uppon "Добавить" click.
	/// </summary>
    private async Task EticSpingo()
    {
        var json = $@"{{
			""poluch"": false,
			""candleIsADate"": false,
			""params"": {{
				""category"": ""{EticView.SelectedItem}"",
				""name"": ""{EscapeJson(naimenov.Text)}"",
				""quantity"": {JsonNumber(kolvov.Text)}
				}}
			}}";

        var cont = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

        naimenov.Text = null;
        kolvov.Text = null;

        await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");

    }

	/// <summary>
	/// Performs external API interaction to save conteiner item data uppon "Добавить" click.
	/// </summary>
    private async Task ConteinerSpingo()
    {
        var json = $@"{{
			""poluch"": false,
			""candleIsADate"": false,
			""params"": {{
				""category"": ""{ConteinerView.SelectedItem}"",
				""name"": ""{EscapeJson(naimenov.Text)}"",
				""quantity"": {JsonNumber(kolvov.Text)}
				}}
			}}";

        var cont = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:6000/api") { Content = cont });

        naimenov.Text = null;
        kolvov.Text = null;

        await DisplayAlert("Осталось дело за малым!", "Продули полете до главной странице", "OK");

    }
}
