namespace BrireLor.Models;

/// <summary>
/// One tab right: Code from ApplicationTabCodes, Level as TabAccessLevel (0 hidden, 1 read, 2 edit).
/// </summary>
public class TabAccessAssignmentModel
{
    public string Code { get; set; } = string.Empty;
    public int Level { get; set; }
}
