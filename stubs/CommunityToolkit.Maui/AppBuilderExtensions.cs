// Stand-in for CommunityToolkit.Maui's builder extension (the package is not served by the NuGet
// registry here). The stand-in's types need no registration, so the call only returns the builder.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
