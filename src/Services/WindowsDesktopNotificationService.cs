/*
 * Shows Windows app notifications and opens a Shell page when the user clicks one. Registration
 * with AppNotificationManager happens lazily in IsSupported, and the constructor makes the first
 * attempt; after a failure it is retried at most once every 30 seconds, under a lock. ShowAsync
 * only shows a notification once registration has succeeded. Each notification carries a "route"
 * argument that the click handler maps to a page, and Dispose detaches the handler and
 * unregisters.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace BrireLor.Services;

public sealed class WindowsDesktopNotificationService : IDesktopNotificationService, IDisposable
{
    private readonly AppNotificationManager _manager;
    private bool _registered;
    private bool _handlerAttached;
    /// <summary>
    /// Starts at the default minimum value, so the first check tries to register at once.
    /// </summary>
    private DateTimeOffset _nextRetryUtc;
    private readonly object _registrationLock = new();

    public WindowsDesktopNotificationService()
    {
        _manager = AppNotificationManager.Default;
        // The value is discarded; reading the property makes the first registration attempt.
        _ = IsSupported;
    }

    public bool IsSupported
    {
        get
        {
            lock (_registrationLock)
            {
                if (_registered) return true;
                if (DateTimeOffset.UtcNow < _nextRetryUtc) return false;
                // The next retry time is set before trying, so a failure at time t makes every
                // check before t+30 s return false without trying again.
                _nextRetryUtc = DateTimeOffset.UtcNow.AddSeconds(30);

                try
                {
                    // The handler is attached only once, so retries after a failed Register do not
                    // subscribe it twice.
                    if (!_handlerAttached)
                    {
                        _manager.NotificationInvoked += NotificationInvoked;
                        _handlerAttached = true;
                    }
                    _manager.Register();
                    _registered = true;
                    DesktopNotificationPollingService.WriteDiagnostic(
                        "Регистрация системных уведомлений Windows успешна.");
                }
                catch (Exception ex)
                {
                    DesktopNotificationPollingService.WriteDiagnostic(
                        "Ошибка регистрации Windows: " + ex.GetType().Name + ": " + ex.Message);
                }
                return _registered;
            }
        }
    }

    public Task ShowAsync(string title, string message, string route,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Does not retry registration; before it succeeds, the call returns without showing
        // anything.
        if (!_registered) return Task.CompletedTask;

        var notification = new AppNotificationBuilder()
            .AddArgument("route", route)
            .AddText(title)
            .AddText(message)
            .BuildNotification();
        _manager.Show(notification);
        DesktopNotificationPollingService.WriteDiagnostic("Уведомление передано в Windows. Раздел: " + route + ".");
        return Task.CompletedTask;
    }

    private static void NotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        // Shell navigation is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (Shell.Current == null) return;
            // Uses the "route" argument if there is one, otherwise the raw argument string.
            var route = args.Arguments.ContainsKey("route")
                ? args.Arguments["route"] : args.Argument;
            // Only "orders" and "purchases" lead to a page; any other route is ignored.
            var target = route switch
            {
                "orders" => "//ZakaziPage",
                "purchases" => "//PurchasesPage",
                _ => null
            };
            if (target is not null) await Shell.Current.GoToAsync(target);
        });
    }

    public void Dispose()
    {
        // Does nothing if registration never succeeded.
        if (!_registered) return;
        try
        {
            if (_handlerAttached)
            {
                _manager.NotificationInvoked -= NotificationInvoked;
                _handlerAttached = false;
            }
            _manager.Unregister();
        }
        catch (Exception)
        {
            // Закрытие не должно создавать вторую ошибку.
        }
        finally
        {
            // The flag is cleared even when detaching or Unregister threw.
            _registered = false;
        }
    }
}
