// Stand-in for CommunityToolkit.Maui's Popup (the package is not served by the NuGet registry here).
// A popup is shown as a modal page over the current page (see PopupExtensions.ShowPopupAsync), so a
// host that shows the top modal shows the popup's content; closing it pops that page.
namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    internal TaskCompletionSource? Closed;

    public async Task CloseAsync(CancellationToken token = default)
    {
        if (Parent is Page page && page.Navigation.ModalStack.LastOrDefault() == page)
            await page.Navigation.PopModalAsync(false);
        Closed?.TrySetResult();
    }
}
