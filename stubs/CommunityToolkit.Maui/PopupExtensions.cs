// Stand-in for CommunityToolkit.Maui's ShowPopupAsync (the package is not served by the NuGet registry
// here): pushes the popup as a modal page and completes when the popup is closed, by CloseAsync or by
// the page being popped from outside (the platform's back/dismiss).
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui.Extensions;

public static class PopupExtensions
{
    public static async Task ShowPopupAsync(this Page page, Popup popup)
    {
        popup.Closed = new TaskCompletionSource();
        await page.Navigation.PushModalAsync(new PopupPage(popup), false);
        await popup.Closed.Task;
    }

    sealed class PopupPage : ContentPage
    {
        readonly Popup _popup;

        public PopupPage(Popup popup) => Content = _popup = popup;

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (!Navigation.ModalStack.Contains(this))
                _popup.Closed?.TrySetResult();
        }
    }
}
