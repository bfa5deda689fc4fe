using System.ComponentModel;

namespace BrireLor;

public partial class NewPage1 : ContentPage, INotifyPropertyChanged
{
	/// <summary>
	/// Raises PropertyChanged on every set, even when the value is unchanged.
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
		// Set before InitializeComponent so bindings declared in the XAML resolve against this
		// page as soon as they are created.
		this.BindingContext = this;
		InitializeComponent();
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
		toggle.SetBinding(Switch.IsToggledProperty, "IsSwitchToggled");

		var entry = new Entry
		{
			Placeholder = "Введите текст",
			HorizontalOptions = LayoutOptions.Fill
		};
		Grid.SetColumn(entry, 2);
		entry.SetBinding(Entry.TextProperty, "EntryText");

		// Three equal star columns split the width left after padding and spacing. At 320 wide:
		// 320 − 20 − 20 = 280, about 93 each.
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
