/*
 * Builds a candle-data page where each section button shows one list view at a time and the add
 * button sends the data of the visible section. The page is its own binding context and exposes
 * two notifying properties. Rows for all seven section lists come from the one static
 * LoadItemTemplate.
 */
using System.ComponentModel;

namespace BrireLor;

public partial class NewPage1 : ContentPage, INotifyPropertyChanged
{
	/// <summary>
	/// Raises PropertyChanged on every set, even when the value is unchanged; the property name is
	/// supplied implicitly as the caller's member name.
	/// </summary>
	public bool IsSwitchToggled { get => switchToggled; set { switchToggled = value; OnPropertyChanged(); } }
	private bool switchToggled;
	public string EntryText
	{
        get => entryText;
        set
        {
            entryText = value;
            OnPropertyChanged();
        }
    }
	private string entryText;

    public NewPage1()
	{
		// Set before InitializeComponent so that the bindings it creates resolve against this page
		// from the start.
		this.BindingContext = this;
		InitializeComponent();
	}

	/// <summary>
	/// Static, so one instance is shared by every NewPage1.
	/// </summary>
	private static readonly HttpClient Client = new();

	/// <summary>
	/// The row of every section list: LoadItemTemplate's name, stock, switch and entry.
	/// </summary>
	private class SectionItemTemplate
	{
		public NewPage1 root { get; set; }

		public object LoadDataTemplate() => LoadItemTemplate();
	}

	/// <summary>
	/// These subclasses are empty and inherit LoadDataTemplate, so all seven sections get identical
	/// rows.
	/// </summary>
	private sealed class VoskItemTemplate : SectionItemTemplate { }
	private sealed class OtdushkiItemTemplate : SectionItemTemplate { }
	private sealed class ConteinerItemTemplate : SectionItemTemplate { }
	private sealed class FitilItemTemplate : SectionItemTemplate { }
	private sealed class UpackItemTemplate : SectionItemTemplate { }
	private sealed class EticItemTemplate : SectionItemTemplate { }
	private sealed class InoeItemTemplate : SectionItemTemplate { }

	/// <summary>
	/// Shows the section whose button was tapped and hides the others.
	/// </summary>
	private void Button_Clicked(object sender, EventArgs e)
	{
		// A view is visible only on an exact text match. "Воск" shows VoskView alone, and a text
		// that matches none hides every section.
		var text = ((Button)sender).Text;
		dataSvechi.IsVisible = text == "Данные свечи";
		VoskView.IsVisible = text == "Воск";
		OtdushkiView.IsVisible = text == "Отдушки";
		ConteinerView.IsVisible = text == "Контейнеры";
		FitilView.IsVisible = text == "Фитили";
		UpackView.IsVisible = text == "Упаковка";
		EticView.IsVisible = text == "Этикетки";
		InoeView.IsVisible = text == "Иное";
	}

	/// <summary>
	/// "Добавить" sends the open section; the candle data and "Иное" go through DataSpingo.
	/// </summary>
	private async void Button_Clicked_1(object sender, EventArgs e)
	{
		// The checks run in this order, so the first visible section wins. When none of the six is
		// visible, for example while the candle data or Иное is shown, DataSpingo runs.
		if (VoskView.IsVisible) await VoskSpingo();
		else if (OtdushkiView.IsVisible) await OtdSpingo();
		else if (ConteinerView.IsVisible) await ConteinerSpingo();
		else if (FitilView.IsVisible) await FitSpingo();
		else if (UpackView.IsVisible) await UpakSpingo();
		else if (EticView.IsVisible) await EticSpingo();
		else await DataSpingo();
	}

	private static object LoadItemTemplate()
	{
		var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
		nameLabel.SetBinding(Label.TextProperty, "Name");

		var stockLabel = new Label { TextColor = Colors.Gray };
		stockLabel.SetBinding(Label.TextProperty, "Stock");

		var details = new VerticalStackLayout { nameLabel, stockLabel };
		Grid.SetColumn(details, 0);

		var toggle = new Switch
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(toggle, 1);
		// These paths resolve against whatever binding context the row receives.
		toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");

		var entry = new Entry
		{
			Placeholder = "Введите текст",
			HorizontalOptions = LayoutOptions.Fill
		};
		Grid.SetColumn(entry, 2);
		entry.SetBinding(Entry.TextProperty, "EntryText");

		// The three columns are equal star widths. At a width of 330, minus 20 padding and 20
		// spacing, each column gets about 96.7.
		return new Grid
		{
			Padding = new Thickness(10),
			ColumnSpacing = 10,
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star)
			},
			Children = { details, toggle, entry }
		};
	}
}
