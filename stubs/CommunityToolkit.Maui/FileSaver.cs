// Stand-in for CommunityToolkit.Maui's FileSaver (the package is not served by the NuGet registry here).
// There is no save dialog: files go into the folder named by the environment variable BRIRELOR_SAVE_DIR,
// else into BrireLor/files under the user's home folder. A file of the same name is overwritten.
namespace CommunityToolkit.Maui.Storage;

public sealed class FileSaver
{
    public static FileSaver Default { get; } = new();

    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = Environment.GetEnvironmentVariable("BRIRELOR_SAVE_DIR") is { Length: > 0 } dir ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "BrireLor", "files");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(fileName));
            await using (var file = File.Create(path))
                await stream.CopyToAsync(file, cancellationToken);
            return new FileSaverResult(path, null);
        }
        catch (Exception ex)
        {
            return new FileSaverResult(null, ex);
        }
    }
}

public sealed record FileSaverResult(string? FilePath, Exception? Exception)
{
    public void EnsureSuccess()
    {
        if (Exception is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(Exception);
    }
}
