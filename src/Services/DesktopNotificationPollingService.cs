using System.Diagnostics;
using BrireLor.Models;

namespace BrireLor.Services;

/// <summary>
/// Polls the order and purchase events of the sections the session may see (the flags that
/// PurchasePushRegistrationService keeps) and shows each new one as a desktop notification.
/// The first poll of a session only notes the newest id, so old events are not shown again.
/// </summary>
public static class DesktopNotificationPollingService
{
    public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(30);

    private static readonly object Gate = new();
    private static IDesktopNotificationService? _notifications;
    private static CancellationTokenSource? _polling;

    public static void Start(IDesktopNotificationService notifications)
    {
        _notifications = notifications;
        NotifySessionChanged();
    }

    /// <summary>
    /// Restarts polling for the current session; before Start (or without support) it does nothing.
    /// </summary>
    public static void NotifySessionChanged()
    {
        lock (Gate)
        {
            _polling?.Cancel();
            _polling = null;
            if (_notifications is null || !_notifications.IsSupported)
            {
                return;
            }
            var sections = new List<string>();
            if (Preferences.Default.Get("OrdersAccess", false)) sections.Add(ApplicationNotificationSections.Orders);
            if (Preferences.Default.Get("PurchasesAccess", false)) sections.Add(ApplicationNotificationSections.Purchases);
            var mode = Preferences.Default.Get("UserMode", string.Empty);
            if (sections.Count == 0 || string.IsNullOrEmpty(mode))
            {
                return;
            }
            _polling = new CancellationTokenSource();
            _ = PollAsync(_notifications, sections, mode, _polling.Token);
        }
    }

    public static void WriteDiagnostic(string message)
        => Debug.WriteLine("[notifications] " + message);

    private static async Task PollAsync(
        IDesktopNotificationService notifications,
        List<string> sections,
        string mode,
        CancellationToken ct)
    {
        var api = new ApiServices();
        var lastIds = new Dictionary<string, long>();
        while (!ct.IsCancellationRequested)
        {
            foreach (var section in sections)
            {
                try
                {
                    bool first = !lastIds.TryGetValue(section, out long afterId);
                    var batch = await (section == ApplicationNotificationSections.Orders
                        ? api.GetOrderNotificationsAsync(mode, afterId, ct)
                        : api.GetPurchaseNotificationsAsync(mode, afterId, ct)).ConfigureAwait(false);
                    lastIds[section] = Math.Max(afterId, batch.LastId);
                    if (first) continue;
                    foreach (var item in batch.Items.OrderBy(x => x.Id))
                    {
                        lastIds[section] = Math.Max(lastIds[section], item.Id);
                        await notifications.ShowAsync(item.Title, item.Message, section, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A missing right (403) or a dead connection only skips this round.
                    WriteDiagnostic("Ошибка опроса " + section + ": " + ex.Message);
                }
            }
            try
            {
                // Off the UI thread: polling runs in the background of whatever the user does.
                await Task.Delay(Interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
