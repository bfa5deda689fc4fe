/*
 * Downloads product gallery images over HTTPS into a local cache folder and then switches the
 * product to the cached file paths. WarmGalleryAsync starts one GetCachedPathAsync per photo URL.
 * That method shares one lazy download task per URL among all callers through the static map.
 * DownloadAsync names each file by a hash of the URL, reuses a non-empty file younger than 14
 * days, and lets at most four fetches hold the gate at once. A download that fails gives null and
 * leaves the map, so a later call can try again.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace BrireLor.Services;

public static class ProductPhotoCacheService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(45)
    };
    /// <summary>
    /// Four slots: a fifth DownloadAsync waits at WaitAsync until one of the others releases its
    /// slot.
    /// </summary>
    private static readonly SemaphoreSlim DownloadGate = new(4, 4);
    /// <summary>
    /// Keys ignore case, so URLs that differ only in letter case share one entry and therefore one
    /// download task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<string?>>> Downloads =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(14);

    public static async Task WarmGalleryAsync(Models.PriceDTO product,
        CancellationToken cancellationToken = default)
    {
        // Returns at once when the product is already on cached files or has no photos at all.
        if (product.GalleryIsCached || product.photos.Length == 0)
            return;

        // Snapshot of the list, so a change to product.photos during the awaits can be detected
        // afterwards.
        var urls = product.photos.ToArray();
        // The paths come back in the same order as urls; an entry is null where that URL was
        // rejected or its download failed.
        var paths = await Task.WhenAll(urls.Select(
            url => GetCachedPathAsync(url, cancellationToken)));
        // Once cancelled, the product is left unchanged even if every download finished.
        cancellationToken.ThrowIfCancellationRequested();

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Applies the paths only if the photo list still equals the snapshot; otherwise the
            // paths would belong to a list that has since been replaced.
            if (urls.SequenceEqual(product.photos, StringComparer.OrdinalIgnoreCase))
                product.UseCachedPhotoFiles(paths);
        });
    }

    private static async Task<string?> GetCachedPathAsync(string url,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // ExecutionAndPublication makes DownloadAsync run once per entry, even when racing callers
        // each build a Lazy in GetOrAdd.
        var download = Downloads.GetOrAdd(url, key => new Lazy<Task<string?>>(
            () => DownloadAsync(key), LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            // WaitAsync stops only this caller's wait on cancellation; the shared download goes on
            // for the other callers.
            var path = await download.Value.WaitAsync(cancellationToken);
            // A failed download gives null; only this entry is removed so a later call starts
            // a new one.
            if (path == null)
                Downloads.TryRemove(new KeyValuePair<string, Lazy<Task<string?>>>(url, download));
            return path;
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // Any other exception removes whatever entry is now stored under the URL, not only
            // this caller's entry.
            Downloads.TryRemove(url, out _);
            return null;
        }
    }

    private static async Task<string?> DownloadAsync(string url)
    {
        var directory = Path.Combine(FileSystem.CacheDirectory, "product-photos");
        Directory.CreateDirectory(directory);

        var extension = GetSafeExtension(url);
        var bytes = Encoding.UTF8.GetBytes(url);
        // The file name is the 64-character hex SHA-256 of the UTF-8 URL plus an extension from
        // the allowed list, so any URL gives a fixed-length name.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var filePath = Path.Combine(directory, hash + extension);
        // A fresh file is returned before the gate, so cache hits never wait for a download slot.
        if (IsFresh(filePath))
            return filePath;

        await DownloadGate.WaitAsync();
        try
        {
            // Checked again after the wait, because the file may have been written while this call
            // was queued.
            if (IsFresh(filePath))
                return filePath;

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed
            // straight to disk.
            using var response = await HttpClient.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
                return null;

            var mediaType = response.Content.Headers.ContentType?.MediaType;
            if (!string.IsNullOrWhiteSpace(mediaType) &&
                !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A unique temporary name in the same folder means a partly written file never appears
            // under the final name.
            var temporaryPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var input = await response.Content.ReadAsStreamAsync())
                await using (var output = new FileStream(temporaryPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    await input.CopyToAsync(output);
                }

                // An empty body gives null; the finally block then deletes the temporary file.
                if (new FileInfo(temporaryPath).Length == 0)
                    return null;
                File.Move(temporaryPath, filePath, overwrite: true);
                return filePath;
            }
            finally
            {
                // After a successful Move the temporary file no longer exists, so this deletes
                // only leftovers.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }
        catch
        {
            // Network, HTTP and file errors all end as null, which GetCachedPathAsync treats as a
            // failed download.
            return null;
        }
        finally
        {
            // Each path past WaitAsync, including the early returns, releases the slot exactly
            // once here.
            DownloadGate.Release();
        }
    }

    private static bool IsFresh(string filePath)
    {
        if (!File.Exists(filePath))
            return false;

        var info = new FileInfo(filePath);
        // A file last written 15 days ago is stale and is downloaded again; a zero-length file
        // never counts as fresh.
        return info.Length > 0 && DateTime.UtcNow - info.LastWriteTimeUtc <= CacheLifetime;
    }

    private static string GetSafeExtension(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return ".img";

        // Only the URL path is used, so the query is ignored: ".../a.JPG?x=1" gives ".jpg", while
        // ".gif" or no extension gives ".img".
        return Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() switch
        {
            ".jpg" => ".jpg",
            ".jpeg" => ".jpeg",
            ".png" => ".png",
            ".webp" => ".webp",
            ".avif" => ".avif",
            _ => ".img"
        };
    }
}
