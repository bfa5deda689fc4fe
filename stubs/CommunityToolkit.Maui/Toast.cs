// Stand-in for CommunityToolkit.Maui's Toast (the package is not served by the NuGet registry here).
// There is no screen to draw on: a shown toast is raised through Shown, which a headless host prints.
namespace CommunityToolkit.Maui.Alerts;

public sealed class Toast
{
    public static event Action<string>? Shown;

    readonly string _text;

    Toast(string text) => _text = text;

    public static Toast Make(string message) => new(message);

    public Task Show(CancellationToken token = default)
    {
        Shown?.Invoke(_text);
        return Task.CompletedTask;
    }
}
