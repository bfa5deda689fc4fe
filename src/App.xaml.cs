using BrireLor.Services;

namespace BrireLor;

public partial class App : Application
{
    public App(ScannerInitializerService scanner, IEnumerable<IDesktopNotificationService> notifications)
    {
        InitializeComponent();
        scanner.Init();
        // Polling follows the session: AppShell reports every sign-in and sign-out to it.
        if (notifications.FirstOrDefault() is { } service)
        {
            DesktopNotificationPollingService.Start(service);
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
        => new Window(new LoadingPage());
}
