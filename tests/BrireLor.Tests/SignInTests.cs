using BrireLor.Models;
using Xunit;

namespace BrireLor.Tests;

public class SignInTests : AppTest
{
    [Fact]
    public void SignInThroughTheLoginModalStoresTheSessionAndAppliesTheRights()
    {
        StartApp();
        Assert.Equal("autorizationmodle", Ui.CurrentPage?.GetType().Name);
        Ui.Set("LoginEntry", "manager");
        Ui.Set("PasswordEntry", ManagerPassword);
        Ui.Tap("LoginButton");
        var shown = Ui.Show();
        Assert.DoesNotContain("autorizationmodle", shown);
        Assert.Equal("Ирина Смирнова", Preferences.Default.Get("UserName", ""));
        Assert.True(AppAccess.CanEdit("SA"));
        Assert.False(AppAccess.CanView("AC"));
        Assert.Equal(["Главная", "Каталог", "Остатки", "Продажи", "Регистрация продажи", "Отгрузки", "Заказы",
            "Создание заказа", "Транспортные компании", "Ирина Смирнова", "Выйти из профиля"], Ui.Pages());
    }
}
