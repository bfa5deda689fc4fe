/*
 * The login page shown as a modal. It checks that both fields are filled and calls
 * AuthenticateAsync. A null profile means the credentials were refused. On success it clears the
 * password, has AppShell reapply access rights and closes itself. Connection errors and timeouts
 * are shown in the error label, and the back button is blocked so the modal cannot be dismissed
 * without a sign-in.
 */
using BrireLor.Services;

namespace BrireLor;

/// <summary>
/// The login modal AppShell pushes when there is no session. It stays until a sign-in succeeds.
/// </summary>
public partial class autorizationmodle : ContentPage
{
    private readonly ApiServices _api = new();

    public autorizationmodle()
    {
        InitializeComponent();
    }

    private async void Login_Clicked(object sender, EventArgs e)
    {
        // Only the login is trimmed, so spaces in a password count.
        var login = LoginEntry.Text?.Trim() ?? string.Empty;
        var password = PasswordEntry.Text ?? string.Empty;
        if (login.Length == 0 || password.Length == 0)
        {
            ShowError("Введите логин и пароль.");
            return;
        }

        SetBusy(true);
        try
        {
            // Null means the server refused the credentials. Exceptions other than the two types
            // caught below are not handled here.
            var profile = await _api.AuthenticateAsync(login, password);
            if (profile is null)
            {
                ShowError("Неверный логин или пароль.");
                return;
            }
            ErrorLabel.IsVisible = false;
            PasswordEntry.Text = string.Empty;
            (Shell.Current as AppShell)?.ApplyApplicationAccess();
            await Navigation.PopModalAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError("Сервер недоступен: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early return for a refused login, so the button is
            // always enabled again.
            SetBusy(false);
        }
    }

    // Without a session there is nothing behind the modal to go back to.
    protected override bool OnBackButtonPressed() => true;

    private void ShowError(string text)
    {
        ErrorLabel.Text = text;
        ErrorLabel.IsVisible = true;
    }

    private void SetBusy(bool busy)
    {
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        LoginButton.IsEnabled = !busy;
    }
}
