namespace BrireLor.Models;

/// <summary>
/// Events of one section and mode with an id above the afterId asked for; LastId is the newest id
/// the server has for them.
/// </summary>
public class ApplicationNotificationBatchModel
{
    public long LastId { get; set; }
    public List<ApplicationNotificationModel> Items { get; set; } = [];
}

public class ApplicationNotificationModel
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}
