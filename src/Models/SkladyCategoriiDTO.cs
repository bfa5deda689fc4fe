/*
 * Pairs the warehouse name list with the category list; both have no initializer and are null
 * unless assigned.
 */
namespace BrireLor.Models;

public class SkladyCategoriiDTO
{
    public List<SkladyNamesModel> SkladyNames { get; set; }
    public List<CategoriesModel> Categories { get; set; }
}
