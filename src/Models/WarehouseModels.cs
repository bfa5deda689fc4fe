namespace BrireLor.Models;

public class CategoriesModel
{
    public long id { get; set; }
    public string category { get; set; }
}

public class SkladModel
{
    public string name { get; set; }
    public string category { get; set; }
    public int quantity { get; set; }
    public int cost { get; set; }
    public string metrica { get; set; }
}

/// <summary>
/// A row of the materials warehouse. PreviousStock and IsReadOnly are client state: the entry stays
/// read-only until the edit toggle clears IsReadOnly.
/// </summary>
public class SkladRashodnikovModel : ObservableModel
{
    private bool _isReadOnly = true;

    public long Id { get; set; }
    public string Name { get; set; }
    public int Stock { get; set; }
    public int PreviousStock { get; set; }
    public bool IsReadOnly { get => _isReadOnly; set => Set(ref _isReadOnly, value); }
}

/// <summary>
/// The older services' answer {"data": [...]}, each row a set of keys and JSON values.
/// </summary>
public class WrapperClass
{
    public IEnumerable<Dictionary<string, object>> Data { get; set; }
}
