/*
 * Drives the personal account page end to end: each test signs in through the app and opens the
 * menu row named after the signed-in user, then checks both the page and the backend store. Extra
 * sessions come from direct HTTP logins, so session counts and revocation can be checked against
 * Store.Sessions.
 */
using System.Net.Http.Json;
using BrireLor.Backend;
using BrireLor.Host;
using BrireLor.Services;
using Xunit;

namespace BrireLor.Tests;

/// <summary>The personal account (LKPage), opened from the menu's footer button with the user's name.</summary>
public class AccountTests : AppTest
{
    private HostDriver OpenAccount()
    {
        SignIn();
        Ui.Open("Администратор");
        return Ui;
    }

    /// <summary>
    /// Logs in over HTTP with its own client, adding one session the app did not create;
    /// EnsureSuccessStatusCode fails the test if that login is refused.
    /// </summary>
    private static async Task SignInElsewhereAsync()
    {
        using var client = new HttpClient { BaseAddress = ServerAddress };
        (await client.PostAsJsonAsync("auth/login", new { login = "admin", password = AdminPassword })).EnsureSuccessStatusCode();
    }

    [Fact]
    public void LoadsTheAccountWithItsEmployeeCard()
    {
        var shown = OpenAccount().Show();
        Assert.Contains("FullNameLabel: Администратор", shown);
        Assert.Contains("PositionLabel: Директор · Управление", shown);
        Assert.Contains("PhoneEntry: \"+7 900 100-00-01\"", shown);
        Assert.Contains("SessionCountLabel: 1", shown);
    }

    [Fact]
    public void SavesTheContacts()
    {
        OpenAccount();
        Ui.Set("PhoneEntry", "+7 900 555-11-22");
        Ui.Set("EmailEntry", "p.ivanov@example.ru");
        Ui.Tap("SaveContactsButton");
        Assert.Contains("Контакты сохранены.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        var card = Store.Shared.Employees.Single(e => e.ProfileId == 1);
        Assert.Equal(("+7 900 555-11-22", "p.ivanov@example.ru"), (card.Phone, card.Email));
    }

    [Fact]
    public void ChangesThePasswordAndEndsTheOtherSessions()
    {
        OpenAccount();
        // The second session exists before the change, so the Assert.Single afterwards shows the
        // change ended every session except the app's own.
        SignInElsewhereAsync().GetAwaiter().GetResult();
        Ui.Set("CurrentPasswordEntry", AdminPassword);
        // A too short password is refused first, so the current password still holds for the
        // second attempt below.
        Ui.Set("NewPasswordEntry", "short");
        Ui.Set("ConfirmPasswordEntry", "short");
        Ui.Tap("ChangePasswordButton");
        Assert.Contains("Не удалось изменить пароль", Ui.Dialog?.ToString());
        Ui.Answer("ОК");

        Ui.Set("NewPasswordEntry", "новый-пароль-2027");
        Ui.Set("ConfirmPasswordEntry", "новый-пароль-2027");
        Ui.Tap("ChangePasswordButton");
        Assert.Contains("Пароль изменён.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Equal("новый-пароль-2027", Store.Users.Single(u => u.Login == "admin").Password);
        Assert.Single(Store.Sessions);
        Assert.Contains("SessionCountLabel: 1", Ui.Show());
    }

    [Fact]
    public void EndsOneOtherSession()
    {
        // Signing in elsewhere before the app does makes that the only session, so its Id
        // identifies the other session.
        SignInElsewhereAsync().GetAwaiter().GetResult();
        var other = Store.Sessions.Single().Id;
        OpenAccount();
        Assert.Contains("SessionCountLabel: 2", Ui.Show());
        Ui.Tap("Завершить");
        Ui.Answer("Завершить");
        Assert.DoesNotContain(Store.Sessions, s => s.Id == other);
        Assert.Single(Store.Sessions);
        Assert.Contains("SessionCountLabel: 1", Ui.Show());
    }

    [Fact]
    public void EndsAllOtherSessions()
    {
        // Two extra sessions plus the app's own make three, and revoking the others must leave
        // one.
        SignInElsewhereAsync().GetAwaiter().GetResult();
        SignInElsewhereAsync().GetAwaiter().GetResult();
        OpenAccount();
        Ui.Tap("RevokeOthersButton");
        Ui.Answer("Завершить");
        Assert.Single(Store.Sessions);
        Assert.Contains("SessionCountLabel: 1", Ui.Show());
    }
}
