/*
 * Models for stock rows, write-off requests, warehouse names and composition items. SostavGroup
 * places SostavModel items under a category name, and SostavAnswer returns the items together with
 * the category list. The only logic is SostavGroup's constructor.
 */
using System.Collections.ObjectModel;

namespace BrireLor.Models;

public class OstatkiDto
{
    public long IdTovara { get; set; }
    public string TovarName { get; set; }
    public long IdOstatka { get; set; }
    public int Ostatok { get; set; }
    public long IdSklada { get; set; }
    public string SkladName { get; set; }
    public string CategoryName { get; set; }
}
public class SpisanieRequest
{
    public long OstatokId { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Mode defaults to "test", like the other request types.
    /// </summary>
    public string Mode { get; set; } = "test";
}

public class SkladyNamesModel
{
    public long id { get; set; }
    public string name { get; set; }
    public bool activ { get; set; }
}
public class SostavModel
{
    public long id { get; set; }
    public string Name { get; set; }
    public string Categr { get; set; }
    public string Metr { get; set; }
    public string EntryText { get; set; }
    public bool IsSwitchToggled { get; set; }
}
public class SostavGroup
{
    public string Category { get; set; }
    public ObservableCollection<SostavModel> Items { get; set; }

    /// <summary>
    /// The items are copied into a new ObservableCollection, so later changes to the source
    /// sequence do not reach Items; a null items argument makes the collection constructor throw
    /// ArgumentNullException.
    /// </summary>
    public SostavGroup(string category, IEnumerable<SostavModel> items)
    {
        Category = category;
        Items = new ObservableCollection<SostavModel>(items);
    }
}

public class SostavAnswer
{
    public List<SostavModel> Rashodniki { get; set; }
    public List<CategoriesModel> Categories { get; set; }
}
