/*
 * Checks the shell's navigation: the administration page and the site submenu with its journal. It
 * also checks that a manager granted read rights on SI still sees no site submenu, and that a
 * notification raised in the store reaches the desktop and opens the orders page.
 */
using BrireLor.Backend;
using BrireLor.Services;
using Xunit;

namespace BrireLor.Tests;

public class ShellTests : AppTest
{
    [Fact]
    public void OpensTheAdministrationAndTheSiteJournal()
    {
        SignIn();
        Ui.Open("Администрирование");
        Assert.Equal("AdministrirovaniePage", Ui.CurrentPage?.GetType().Name);
        Ui.Open("Сайт");
        Assert.Contains("Журнал", Ui.Pages());
        Ui.Open("Журнал");
        Assert.Equal("SiteArticlesPage", Ui.CurrentPage?.GetType().Name);
    }

    [Fact]
    public void TheSiteSubmenuIsOnlyInWorkMode()
    {
        // Grants the manager read access to SI.
        lock (Store.Gate) Store.Users.Single(u => u.Login == "manager").Rights["SI"] = TabLevel.Read;
        SignIn("manager", ManagerPassword);
        Assert.DoesNotContain("Сайт ▸", Ui.Pages());
    }

    [Fact]
    public void ANewOrderNotificationIsShownAndOpensTheOrders()
    {
        // Polling is static, so it is shortened here and restored to 30 seconds in finally.
        DesktopNotificationPollingService.Interval = TimeSpan.FromMilliseconds(100);
        try
        {
            SignIn();
            // Waits until the session has been used, so the notification is raised after the
            // client is talking to the server.
            WaitFor(() => Store.Sessions.Single().LastUsedAt is not null);
            lock (Store.Gate) Store.Notify(Store.For("work")!, "orders", "Новый заказ", "Заказ №15 с сайта");
            WaitFor(() => Ui.Host.Printed.Any(p => p.Contains("Новый заказ — Заказ №15 с сайта")));
            Ui.OpenNotification();
            Assert.Equal("ZakaziPage", Ui.CurrentPage?.GetType().Name);
        }
        finally
        {
            DesktopNotificationPollingService.Interval = TimeSpan.FromSeconds(30);
        }
    }
}
