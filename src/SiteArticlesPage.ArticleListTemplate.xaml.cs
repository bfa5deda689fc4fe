/*
 * Builds the article list's item template: a rounded, bordered card holding one word-wrapped label
 * bound to DisplayTitle, colored from a "TextPrimary" resource when one exists.
 */
using System.Net.Http.Json;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace BrireLor;

public partial class SiteArticlesPage : ContentPage
{
    private DataTemplate LoadDataTemplate()
    {
        // The factory runs for every item the list realizes, so each card gets its own Border and
        // Label.
        return new DataTemplate(() =>
        {
            var borderBlock = new Border
            {
                Margin = new Thickness(0, 2, 0, 6),
                Padding = new Thickness(12, 10),
                BackgroundColor = Color.FromArgb("#F8F4ED"),
                Stroke = new SolidColorBrush(Color.FromArgb("#E7DED1")),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(13) }
            };
            var titleLabel = new Label
            {
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap
            };
            titleLabel.SetBinding(Label.TextProperty, "DisplayTitle");
            // The page's resources win, and the application is checked only when they lack the
            // key. If neither has it, the label keeps its default color.
            if (Resources.TryGetValue("TextPrimary", out var textPrimary)
                || Application.Current?.Resources.TryGetValue("TextPrimary", out textPrimary) == true)
            {
                titleLabel.SetValue(Label.TextColorProperty, textPrimary);
            }
            borderBlock.Content = titleLabel;
            return borderBlock;
        });
    }
}
