using Xunit;
using BrireLor.Backend;
using BrireLor.Host;

// The headless platform is one per process (UI thread, Essentials, Application.Current).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireLor.Tests;

/// <summary>
/// Base of the tests: one backend for the run (the app's client reads its address once), reset for
/// each test; the app started from MauiProgram on the headless host with its own data folder.
/// </summary>
public abstract class AppTest
{
    public const string AdminPassword = "svecha-admin-2026";
    public const string ManagerPassword = "manager-test-2026";

    private static readonly Lazy<BackendServer> Server = new(() =>
    {
        var server = BackendServer.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("BRIRELOR_API_URL", server.BaseAddress.ToString());
        return server;
    });

    protected AppTest()
    {
        Store.Reset();
        DataFolder = Directory.CreateTempSubdirectory("brirelor-test-").FullName;
    }

    protected static Store Store => Server.Value.Store;

    protected static Uri ServerAddress => Server.Value.BaseAddress;

    /// <summary>The host's data folder (preferences, secure storage, files) of this test.</summary>
    protected string DataFolder { get; }

    protected HostDriver Ui { get; private set; } = null!;

    /// <summary>Starts the app as its user would: the window's start page, then AppShell.</summary>
    protected HostDriver StartApp()
    {
        Environment.SetEnvironmentVariable("BRIRELOR_HOST_DATA", DataFolder);
        Ui = new HostDriver(HeadlessHost.Start(MauiProgram.CreateMauiApp));
        return Ui;
    }

    /// <summary>Starts the app and signs in through the login modal.</summary>
    protected HostDriver SignIn(string login = "admin", string password = AdminPassword)
    {
        StartApp();
        Ui.Set("LoginEntry", login);
        Ui.Set("PasswordEntry", password);
        Ui.Tap("LoginButton");
        return Ui;
    }

    /// <summary>Signs in and opens a menu row.</summary>
    protected HostDriver Open(string menuTitle, string login = "admin", string password = AdminPassword)
    {
        SignIn(login, password);
        Ui.Open(menuTitle);
        return Ui;
    }

    /// <summary>The shown dialog says this; it is answered (a button's text, yes/no, or a prompt's text).</summary>
    protected void Expect(string text, string answer = "yes")
    {
        Assert.Contains(text, Ui.Dialog?.ToString());
        Ui.Answer(answer);
    }

    /// <summary>The last short message a page showed and hid again before the host's wait ended.</summary>
    protected string Status() => Ui.Host.Printed.Last(p => p.StartsWith("показано: "))["показано: ".Length..];

    /// <summary>Waits until the condition holds (things the app does on its own, e.g. a poll), 15 s at most.</summary>
    protected static void WaitFor(Func<bool> condition)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
    }
}
