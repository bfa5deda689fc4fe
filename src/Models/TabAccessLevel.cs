/*
 * Tab access levels; Hidden is zero, so it is the default.
 */
namespace BrireLor.Models
{
    public enum TabAccessLevel
    {
        Hidden,
        Read,
        Edit
    }
}
