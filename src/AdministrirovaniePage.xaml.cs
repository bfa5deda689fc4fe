namespace BrireLor;

/// <summary>
/// The administration hub: warehouses and the scanner port open as modals, manual returns is pushed.
/// </summary>
public partial class AdministrirovaniePage : ContentPage
{
    public AdministrirovaniePage()
    {
        InitializeComponent();
    }

    private async void Sklady_Clicked(object sender, EventArgs e)
        => await Navigation.PushModalAsync(new DopPages.SkladyPage());

    private async void Port_Clicked(object sender, EventArgs e)
        => await Navigation.PushModalAsync(new DopPages.NewPort());

    private async void Returns_Clicked(object sender, EventArgs e)
        => await Navigation.PushAsync(new ManualReturnsPage());
}
