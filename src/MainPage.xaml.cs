namespace BrireLor;

/// <summary>
/// The landing page: always in the menu, behind the login modal when nobody is signed in.
/// </summary>
public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        var name = Preferences.Default.Get("UserName", string.Empty);
        var mode = Preferences.Default.Get("UserMode", string.Empty);
        UserLabel.Text = string.IsNullOrEmpty(name)
            ? string.Empty
            : name + " · " + (mode == "work" ? "Работа" : "Тест");
    }
}
