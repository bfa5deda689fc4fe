/*
 * Downloads a JSON version descriptor from a fixed URL and returns it only when its version is
 * newer than the running app's version. Every failure, whether network, JSON or version parsing,
 * gives null.
 */
using BrireLor.Models;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrireLor.Services
{
    public class UpdateService
    {
        private readonly HttpClient _http;private readonly string _updateInfoUrl = "https://winprog.example/winupdates/version.json";public UpdateService()
        {
            _http = new HttpClient();
        }

        public async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            try
            {
                var json = await _http.GetStringAsync(_updateInfoUrl);var info = JsonSerializer.Deserialize<UpdateInfo>(json);

                if (info == null)
                    return null;

                // Version compares the parts as numbers: remote "1.2.10" is newer than current
                // "1.2.9". A string that does not parse throws, and the catch turns that into
                // null.
                var current = Version.Parse(Microsoft.Maui.ApplicationModel.AppInfo.VersionString.Trim()); var remote = Version.Parse(info.version.Trim());

                // An equal or older remote version gives null, the same result as a failure.
                return remote > current ? info : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
