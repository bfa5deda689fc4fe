/*
 * Covers signing in through the login modal, refused sign-ins, restoring a stored session on the
 * next start, refreshing an expired access token and logging out. After each step it checks the
 * current page, the menu built from the user's rights, AppAccess and the stored tokens.
 */
using BrireLor.Models;
using BrireLor.Services;
using Xunit;

namespace BrireLor.Tests;

public class SignInTests : AppTest
{
    [Fact]
    public void SignInThroughTheLoginModalStoresTheSessionAndShowsTheMenuOfTheRights()
    {
        StartApp();
        Assert.Equal("autorizationmodle", Ui.CurrentPage?.GetType().Name);
        SignIn("manager", ManagerPassword);
        Assert.Equal("MainPage", Ui.CurrentPage?.GetType().Name);
        // The display name is kept in Preferences and also appears as a menu entry.
        Assert.Equal("Ирина Смирнова", Preferences.Default.Get("UserName", ""));
        Assert.True(AppAccess.CanEdit("SA"));
        // The manager can edit SA but cannot even view AC; the menu lists only the pages those
        // rights allow.
        Assert.False(AppAccess.CanView("AC"));
        Assert.Equal(["Главная", "Каталог", "Остатки", "Продажи", "Регистрация продажи", "Отгрузки", "Заказы",
            "Создание заказа", "Транспортные компании", "Ирина Смирнова", "Выйти из профиля"], Ui.Pages());
    }

    [Theory]
    [InlineData("manager", "wrong-password-1", "Неверный логин или пароль.")]
    [InlineData("manager", "", "Введите логин и пароль.")]
    public async Task AWrongPasswordOrAnEmptyFieldShowsTheErrorAndStoresNothing(string login, string password, string error)
    {
        SignIn(login, password);
        Assert.Equal("autorizationmodle", Ui.CurrentPage?.GetType().Name);
        Assert.Contains("ErrorLabel: " + error, Ui.Show());
        // A failed sign-in stores no refresh token.
        Assert.Null(await AuthTokenStore.GetRefreshTokenAsync());
        Assert.False(AppAccess.CanView("SA"));
        Assert.Equal(["Главная", "Авторизоваться"], Ui.Pages());
    }

    [Fact]
    public void TheNextStartRestoresTheSessionAndASessionTheServerEndedAsksToSignIn()
    {
        SignIn("manager", ManagerPassword);
        // Restarting reuses the stored session without showing the login modal.
        StartApp();
        Assert.Equal("MainPage", Ui.CurrentPage?.GetType().Name);
        Assert.Contains("Продажи", Ui.Pages());

        // Dropping the sessions on the server makes the stored token useless, so the next start
        // shows the login modal.
        lock (Store.Gate) Store.Sessions.Clear();
        StartApp();
        Assert.Equal("autorizationmodle", Ui.CurrentPage?.GetType().Name);
        Assert.Equal(["Главная", "Авторизоваться"], Ui.Pages());
    }

    [Fact]
    public void AnAccessTokenTheServerNoLongerTakesIsRefreshedOnce()
    {
        SignIn();
        var session = Store.Sessions.Single();
        var refresh = session.RefreshToken;
        // Expiring the access token means the next request needs a refresh, which replaces the
        // refresh token.
        lock (Store.Gate) session.AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(-1);
        Ui.Open("Администратор");
        Assert.Contains("FullNameLabel: Администратор", Ui.Show());
        Assert.NotEqual(refresh, session.RefreshToken);
    }

    [Fact]
    public void LogOutLeavesOnlyTheMainPageAndTheLoginModal()
    {
        SignIn();
        Ui.Open("Выйти из профиля");
        Assert.Equal("autorizationmodle", Ui.CurrentPage?.GetType().Name);
        Assert.Equal(["Главная", "Авторизоваться"], Ui.Pages());
        // Logging out also removes the session on the server.
        Assert.Empty(Store.Sessions);
        Assert.False(AppAccess.CanView("AD"));
    }
}
