/*
 * Contract for showing routed desktop notifications, with a check for whether they are supported.
 */
namespace BrireLor.Services;

public interface IDesktopNotificationService
{
    bool IsSupported { get; }

    Task ShowAsync(
        string title,
        string message,
        string route,
        CancellationToken cancellationToken = default);
}
