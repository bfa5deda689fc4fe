/*
 * Maps tab codes to access levels, compared without regard to case. Apply builds a new dictionary
 * and swaps it in whole; null rights give an empty one. Levels are clamped to 0–2, e.g. 5 becomes
 * 2. For a repeated code the last level wins, and an unknown code counts as Hidden.
 */
namespace BrireLor.Models;

/// <summary>
/// The signed-in user's rights per tab code (ApplicationTabCodes). Nothing is allowed while
/// signed out.
/// </summary>
public static class AppAccess
{
    private static Dictionary<string, TabAccessLevel> _levels = new(StringComparer.OrdinalIgnoreCase);

    public static bool CanView(string code) => Level(code) >= TabAccessLevel.Read;

    public static bool CanEdit(string code) => Level(code) >= TabAccessLevel.Edit;

    public static void Apply(IEnumerable<TabAccessAssignmentModel>? rights)
    {
        var levels = new Dictionary<string, TabAccessLevel>(StringComparer.OrdinalIgnoreCase);
        foreach (var right in rights ?? [])
        {
            levels[right.Code] = (TabAccessLevel)Math.Clamp(right.Level, 0, 2);
        }
        _levels = levels;
    }

    private static TabAccessLevel Level(string code)
        => _levels.TryGetValue(code, out var level) ? level : TabAccessLevel.Hidden;
}
