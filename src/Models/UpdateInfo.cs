/*
 * Holds a version string and Android and Windows download URLs, each empty by default.
 */
namespace BrireLor.Models
{
    public class UpdateInfo
        {
            public string version { get; set; } = "";
            public string androidUrl { get; set; } = "";
            public string windowsUrl { get; set; } = "";
        }
}
