/*
 * Lets a user in work mode with "SI" view access load reviews from the site-growth admin endpoint,
 * inspect one review's text, up to three photos and shop reply, and then approve it, reject it or
 * save a reply. Every server call goes through Run, which checks access again, puts any exception
 * message in NoticeLabel and shows a done mark on success. After each moderation or reply write,
 * the list is fetched again. The picker stays bound to the shared _reviews collection, so later
 * Clear and Add calls update it in place.
 */
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class SiteReviewsModerationPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<ReviewChoice> _reviews = new();
    public SiteReviewsModerationPage(){InitializeComponent();SetNavigationBar(this);WireAnimations(Content);ReviewPicker.ItemsSource=_reviews;}
    private static void SetNavigationBar(Page page){if(DeviceInfo.Platform==DevicePlatform.Android)Shell.SetNavBarIsVisible(page,true);else if(DeviceInfo.Platform==DevicePlatform.WinUI)Shell.SetNavBarIsVisible(page,false);}
    /// <summary>
    /// Access needs both the view right and a UserMode preference equal to "work" in any letter
    /// case; a missing preference reads as empty and denies access.
    /// </summary>
    private static bool Allowed()=>AppAccess.CanView("SI")&&Preferences.Default.Get("UserMode",string.Empty).Equals("work",StringComparison.OrdinalIgnoreCase);
    protected override async void OnAppearing(){base.OnAppearing();if(!Allowed()){NoticeLabel.Text="Недостаточно прав для этого раздела";return;}await Run(LoadSection);}
    /// <summary>
    /// Walks the view tree down through Border, ScrollView and Layout only, so buttons inside other
    /// containers get no animation. Pressing an enabled button shrinks it to 0.965 over 85 ms, and
    /// every release restores it over 120 ms.
    /// </summary>
    private void WireAnimations(IView v){if(v is Button b){b.Pressed+=(_,_)=>{if(b.IsEnabled)_ = b.ScaleTo(.965,85,Easing.CubicOut);};b.Released+=(_,_)=>_=b.ScaleTo(1,120,Easing.CubicOut);return;}if(v is Border e){WireAnimations(e.Content);return;}if(v is ScrollView g){WireAnimations(g.Content);return;}if(v is Layout i)foreach(var ch in i.Children)WireAnimations(ch);}
    /// <summary>
    /// Checks access here as well as in OnAppearing because button handlers call Run directly.
    /// </summary>
    private async Task Run(Func<Task> action){if(!Allowed()){NoticeLabel.Text="Недостаточно прав для этого раздела";return;}try{await action();NoticeLabel.Text="✓ Готово";}catch(Exception ex){NoticeLabel.Text=ex.Message;}}
    private async void HeaderRefresh_Clicked(object? sender, EventArgs e)=>await Run(LoadSection);
    private async Task LoadSection(){await LoadReviews();}
    /// <summary>
    /// Each element must have id, rating, state and body, or GetProperty throws and Run shows the
    /// error. Photos keep only https URLs, at most three: four https links plus one http link yield
    /// the first three https links. A reply is kept only when shopreply is a JSON string.
    /// </summary>
    private async Task LoadReviews(){var r=await _api.GrowthReadAsync("site-growth-admin/reviews");_reviews.Clear();foreach(var x in r.EnumerateArray())_reviews.Add(new(x.GetProperty("id").GetInt64(),$"#{x.GetProperty("id").GetInt64()} · {x.GetProperty("rating").GetInt32()}🕯️ · {x.GetProperty("state").GetString()}",x.GetProperty("body").GetString()??"",x.TryGetProperty("photos",out var photos)&&photos.ValueKind==System.Text.Json.JsonValueKind.Array?photos.EnumerateArray().Select(p=>p.GetString()??"").Where(u=>u.StartsWith("https://",StringComparison.Ordinal)).Take(3).ToArray():Array.Empty<string>(),x.GetProperty("state").GetString()??"",x.TryGetProperty("shopreply",out var shopReply)&&shopReply.ValueKind==System.Text.Json.JsonValueKind.String?shopReply.GetString():null));ReviewText.Text=_reviews.Count==0?"Нет ожидающих и отклонённых отзывов":"Выберите отзыв";}
    /// <summary>
    /// Fills the three image slots by index and hides any slot without a URL; with no selection all
    /// three are hidden.
    /// </summary>
    private void ReviewSelected(object? sender,EventArgs e){var r=ReviewPicker.SelectedItem as ReviewChoice;ReviewText.Text=r?.Body??"Выберите отзыв";ShopReplyEditor.Text=r?.Reply??"";Image[] previews={ReviewPhoto1,ReviewPhoto2,ReviewPhoto3};for(var i=0;i<previews.Length;i++){var url=r!=null?r.Photos.ElementAtOrDefault(i):null;previews[i].IsVisible=!string.IsNullOrWhiteSpace(url);previews[i].Source=previews[i].IsVisible?ImageSource.FromUri(new(url!)):null;}}
    private async Task Moderate(string state){if(ReviewPicker.SelectedItem is not ReviewChoice r){NoticeLabel.Text="Выберите отзыв";return;}await Run(async()=>{await _api.GrowthWriteAsync($"site-growth-admin/reviews/{r.Id}/moderate",new{state},false);await LoadReviews();});}
    private async void Approve_Clicked(object? sender,EventArgs e)=>await Moderate("approved");
    private async void Reject_Clicked(object? sender,EventArgs e)=>await Moderate("rejected");
    /// <summary>
    /// Replies are allowed only on approved reviews, and the trimmed text must be 2 to 2000
    /// characters before any request is sent.
    /// </summary>
    private async void SaveReply_Clicked(object? sender,EventArgs e){if(ReviewPicker.SelectedItem is not ReviewChoice review){NoticeLabel.Text="Выберите отзыв";return;}if(review.State!="approved"){NoticeLabel.Text="Сначала опубликуйте отзыв.";return;}var reply=ShopReplyEditor.Text?.Trim()??"";if(reply.Length<2||reply.Length>2000){NoticeLabel.Text="Ответ должен содержать от 2 до 2000 символов.";return;}await Run(async()=>{await _api.GrowthWriteAsync($"site-growth-admin/reviews/{review.Id}/reply",new{reply},true);await LoadReviews();});}
    private async void RefreshReviews_Clicked(object? sender,EventArgs e)=>await Run(LoadReviews);
    private sealed record ReviewChoice(long Id,string Name,string Body,string[] Photos,string State,string? Reply);
}
