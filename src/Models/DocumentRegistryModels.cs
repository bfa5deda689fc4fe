/*
 * Display models for the document registry. An entry summarises one document code and its file
 * count. A file row describes one uploaded file and builds its caption from slot, edition,
 * approval status, current flag and upload time.
 */
namespace BrireLor.Models;

/// <summary>Документ реестра; FileCount считает загруженные файлы всех редакций.</summary>
public class DocumentRegistryEntryModel
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Section { get; set; } = string.Empty;
    public int FileCount { get; set; }

    public string DisplayTitle => $"{Code} · {Title}";
    public string DisplaySummary => string.IsNullOrWhiteSpace(Section) ? "Раздел не указан" : $"Раздел: {Section}";
    /// <summary>
    /// Zero files gives a fixed "not uploaded" text rather than "Файлов: 0".
    /// </summary>
    public string DisplayStatus => FileCount > 0 ? $"Файлов: {FileCount}" : "Файлы не загружены";
}

/// <summary>Один загруженный файл документа: редакция, тип файла (Slot) и статус утверждения.</summary>
public class DocumentRegistryFileModel
{
    public long Id { get; set; }
    public string Slot { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    /// <summary>"approved" или "draft", как при загрузке.</summary>
    public string ApprovalStatus { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
    public string OriginalFilename { get; set; } = string.Empty;
    public DateTimeOffset UploadedAt { get; set; }

    public string DisplayTitle => $"{Slot} · ред. {Edition}";
    /// <summary>
    /// An unknown approval status is shown as is. The upload time is converted to the device's
    /// local zone before formatting, so "approved", current, reads "Утверждённая · актуальная ·
    /// загружен" followed by the local date and time.
    /// </summary>
    public string DisplayStatus =>
        (ApprovalStatus switch { "approved" => "Утверждённая", "draft" => "Черновик", _ => ApprovalStatus })
        + (IsCurrent ? " · актуальная" : string.Empty)
        + $" · загружен {UploadedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
}
