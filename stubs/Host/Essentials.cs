// Part of the headless platform stand-in: MAUI Essentials' platform parts (preferences, secure
// storage, folders, pickers, launcher, share, device and app info, main thread, permissions), installed
// through their internal setters, plus Harmony patches for the static platform methods that have none,
// for the serial ports the system lists and for MauiAppBuilder.Build, which adds the host's services
// to the app's builder.
using System.IO.Ports;
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace BrireLor.Host;

static class Essentials
{
    static bool _patched;

    public static void Install(HeadlessHost host)
    {
        var data = host.DataFolder;
        Set(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(data, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new JsonSecureStorage(Path.Combine(data, "secure-storage.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(data));
        Set(typeof(FilePicker), "SetDefault", new HostPicker(host));
        Set(typeof(MediaPicker), "SetDefault", new HostPicker(host));
        Set(typeof(Launcher), "SetDefault", new HostLauncher(host));
        Set(typeof(Share), "SetDefault", new HostLauncher(host));
        Set(typeof(DeviceInfo), "SetCurrent", new HostDevice());
        Set(typeof(DeviceDisplay), "SetCurrent", new HostDevice());
        Set(typeof(AppInfo), "SetCurrent", new HostDevice());
        if (_patched) return;
        _patched = true;
        var ui = UiThread.Instance;
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(a => ui.Dispatch(a))]);
        var harmony = new Harmony("BrireLor.Host");
        foreach (var name in new[] { "Image", "Png", "Jpeg", "Video", "Pdf" })
            Patch(harmony, typeof(FilePickerFileType), $"Platform{name}FileType", nameof(FileTypePrefix));
        Patch(harmony, typeof(FileBase), "PlatformOpenReadAsync", nameof(OpenReadPrefix));
        Patch(harmony, typeof(FileBase), "PlatformGetContentType", nameof(ContentTypePrefix));
        Patch(harmony, typeof(FileBase), "PlatformInit", nameof(SkipPrefix));
        Patch(harmony, typeof(MauiAppBuilder), nameof(MauiAppBuilder.Build), nameof(BuildPrefix));
        Patch(harmony, typeof(Permissions.BasePlatformPermission), nameof(Permissions.BasePlatformPermission.CheckStatusAsync), nameof(GrantedPrefix));
        Patch(harmony, typeof(Permissions.BasePlatformPermission), nameof(Permissions.BasePlatformPermission.RequestAsync), nameof(GrantedPrefix));
        harmony.Patch(AccessTools.Method(typeof(SerialPort), nameof(SerialPort.GetPortNames)), postfix: new HarmonyMethod(typeof(Essentials), nameof(PortsPostfix)));
    }

    static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    static void Patch(Harmony harmony, Type type, string method, string prefix) =>
        harmony.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(Essentials), prefix));

    static readonly Dictionary<string, string[]> FileTypes = new()
    {
        ["Image"] = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"],
        ["Png"] = [".png"],
        ["Jpeg"] = [".jpg", ".jpeg"],
        ["Video"] = [".mp4", ".mov", ".avi", ".wmv", ".webm"],
        ["Pdf"] = [".pdf"],
    };

    static bool FileTypePrefix(MethodBase __originalMethod, ref FilePickerFileType __result)
    {
        var name = __originalMethod.Name["Platform".Length..^"FileType".Length];
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DeviceInfo.Current.Platform] = FileTypes[name] });
        return false;
    }

    static bool OpenReadPrefix(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    static bool ContentTypePrefix(string extension, ref string __result)
    {
        __result = extension.ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            _ => "application/octet-stream",
        };
        return false;
    }

    static bool SkipPrefix() => false;

    static void BuildPrefix(MauiAppBuilder __instance) => HeadlessHost.ConfigureServices(__instance.Services);

    /// <summary>The user allows what the app asks for (the camera).</summary>
    static bool GrantedPrefix(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    /// <summary>The scanner is plugged in: the app's end of its pseudo-terminal (BRIRELOR_HOST_SCANNER_PORT) is listed among the ports.</summary>
    static void PortsPostfix(ref string[] __result)
    {
        if (Environment.GetEnvironmentVariable("BRIRELOR_HOST_SCANNER_PORT") is { Length: > 0 } port && File.Exists(port) && !__result.Contains(port))
            __result = [.. __result, port];
    }
}

/// <summary>A JSON file of name/value pairs.</summary>
class JsonFile<T>(string path) where T : new()
{
    protected readonly T Data = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new() : new();

    protected void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Data));
    }
}

sealed class JsonPreferences(string path) : JsonFile<Dictionary<string, Dictionary<string, JsonElement>>>(path), IPreferences
{
    Dictionary<string, JsonElement> Shared(string? name) =>
        Data.TryGetValue(name ?? "", out var values) ? values : Data[name ?? ""] = new();

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (Data) return Shared(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (Data) { Shared(sharedName).Remove(key); Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (Data) { Shared(sharedName).Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (value is null) { Remove(key, sharedName); return; }
        lock (Data) { Shared(sharedName)[key] = JsonSerializer.SerializeToElement(value); Save(); }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (Data)
        {
            if (!Shared(sharedName).TryGetValue(key, out var value)) return defaultValue;
            try { return value.Deserialize<T>() ?? defaultValue; }
            catch (JsonException) { return defaultValue; }
        }
    }
}

/// <summary>
/// Keys and values sit as plain text in a JSON file, whereas MAUI's SecureStorage keeps them in the
/// platform's protected store.
/// </summary>
sealed class JsonSecureStorage(string path) : JsonFile<Dictionary<string, string>>(path), ISecureStorage
{
    public Task<string?> GetAsync(string key)
    {
        lock (Data) return Task.FromResult(Data.TryGetValue(key, out var value) ? value : null);
    }

    public Task SetAsync(string key, string value)
    {
        lock (Data) { Data[key] = value; Save(); }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (Data) { var removed = Data.Remove(key); Save(); return removed; }
    }

    public void RemoveAll()
    {
        lock (Data) { Data.Clear(); Save(); }
    }
}

sealed class HostFileSystem(string data) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "appdata")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>File and media pickers: they return the files the driver was told to pick.</summary>
sealed class HostPicker(HeadlessHost host) : IFilePicker, IMediaPicker
{
    /// <summary>
    /// An empty queue gives null, the same result MAUI's pickers give when the user cancels the
    /// pick.
    /// </summary>
    FileResult? One() => host.FilesToPick.TryDequeue(out var path) ? new FileResult(path) : null;

    List<FileResult> All()
    {
        var files = new List<FileResult>();
        while (One() is { } file) files.Add(file);
        return files;
    }

    public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(One());
    public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => Task.FromResult<IEnumerable<FileResult>?>(All());

    public bool IsCaptureSupported => true;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(One());
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(All());
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(One());
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult(One());
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(All());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult(One());
}

/// <summary>Launcher and share: what would open or be shared is printed.</summary>
sealed class HostLauncher(HeadlessHost host) : ILauncher, IShare
{
    /// <summary>
    /// Every URI counts as openable here, unlike MAUI's Launcher, which asks the platform whether
    /// some app can handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        host.Print("opened: " + uri);
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        host.Print("opened file: " + request.File?.FullPath);
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    public Task RequestAsync(ShareTextRequest request)
    {
        host.Print("shared: " + string.Join(" ", new[] { request.Title, request.Text, request.Uri }.Where(s => !string.IsNullOrEmpty(s))));
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        host.Print("shared file: " + request.File?.FullPath);
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        foreach (var file in request.Files ?? []) host.Print("shared file: " + file.FullPath);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A Windows desktop, as the app's users have, with a 1920x1080 screen; with BRIRELOR_HOST_DEVICE=tablet an
/// Android tablet, where the app shows its camera buttons.
/// </summary>
sealed class HostDevice : IDeviceInfo, IDeviceDisplay, IAppInfo
{
    static readonly AssemblyName App = typeof(BrireLor.Services.ApiConfiguration).Assembly.GetName();
    readonly bool _tablet = Environment.GetEnvironmentVariable("BRIRELOR_HOST_DEVICE") == "tablet";

    public string Model => "Headless";
    public string Manufacturer => "BrireLor.Host";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => _tablet ? DevicePlatform.Android : DevicePlatform.WinUI;
    public DeviceIdiom Idiom => _tablet ? DeviceIdiom.Tablet : DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;

    /// <summary>
    /// Only stores the flag and nothing keeps a screen awake, unlike MAUI, which applies it to the
    /// device's display.
    /// </summary>
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
    /// <summary>
    /// Handlers are dropped and the event is never raised, so the display never reports a change;
    /// MAUI raises it when the main display's size, density or orientation changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }

    public string PackageName => App.Name!;
    string IAppInfo.Name => App.Name!;
    string IAppInfo.VersionString => App.Version!.ToString();
    Version IAppInfo.Version => App.Version!;
    public string BuildString => App.Version!.Build.ToString();
    /// <summary>
    /// Always Light, whatever the system is set to, unlike MAUI, which reports the system's current
    /// theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing, where MAUI opens the app's page in the system settings.
    /// </summary>
    public void ShowSettingsUI() { }
}
