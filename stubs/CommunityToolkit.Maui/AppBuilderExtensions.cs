// Stand-in for CommunityToolkit.Maui, which is not served here: the builder hook and the XAML namespace.
using Microsoft.Maui.Hosting;

[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    // The real toolkit registers its platform handlers here; without a screen there are none to register.
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
