using BrireLor.Services;

namespace BrireLor;

/// <summary>
/// The window's start page: restores the stored session, then shows AppShell; without a valid
/// session AppShell shows the login modal. A 401 is asked once more before it counts, so a
/// passing refusal does not sign the user out.
/// </summary>
public class LoadingPage : ContentPage
{
    private bool _started;

    public LoadingPage()
    {
        BackgroundColor = Color.FromArgb("#F8F4EF");
        Content = new ActivityIndicator { IsRunning = true, Color = Color.FromArgb("#4A90E2"), VerticalOptions = LayoutOptions.Center };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started) return;
        _started = true;

        await AuthTokenStore.RestoreAsync();
        bool signedIn = false;
        if (await AuthTokenStore.HasSessionAsync())
        {
            var api = new ApiServices();
            for (int attempt = 0; attempt < 2 && !signedIn; attempt++)
            {
                try
                {
                    await api.GetCurrentProfileAsync();
                    signedIn = true;
                }
                catch (Exception)
                {
                    // A refused or unreachable check leaves the decision to the login modal.
                }
            }
        }

        var shell = new AppShell();
        Window.Page = shell;
        if (!signedIn)
        {
            await shell.ShowLoggedOutAsync();
        }
    }
}
