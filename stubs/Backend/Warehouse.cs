// Part of the backend stand-in: the warehouse and catalog data every area works on (product categories,
// products with their prices, candle warehouses, finished-goods stock per product and warehouse, materials).
// The warehouse area maps its endpoints here; other areas read and change these lists.
namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Category> Categories { get; set; } = [];
        public List<Product> Products { get; set; } = [];
        public List<Warehouse> Warehouses { get; set; } = [];
        public List<StockRow> Stock { get; set; } = [];
        public List<Material> Materials { get; set; } = [];
    }

    /// <summary>The stock row of a product in a warehouse, created empty when there is none yet.</summary>
    public static StockRow StockOf(Data data, long productId, long warehouseId)
    {
        var row = data.Stock.Find(s => s.ProductId == productId && s.WarehouseId == warehouseId);
        if (row is null)
        {
            row = new StockRow { Id = NextId(data.Stock, s => s.Id), ProductId = productId, WarehouseId = warehouseId };
            data.Stock.Add(row);
        }
        return row;
    }
}

/// <summary>A product category (контейнерные свечи, диффузоры ...).</summary>
public sealed partial class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>A product (товар): catalog card, prices in whole rubles (Website may have kopecks) and composition.</summary>
public sealed partial class Product
{
    public long Id { get; set; }
    public long CategoryId { get; set; }
    public string Articul { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool ShowCatalog { get; set; } = true;
    public string Status { get; set; } = "active";
    public string? Description { get; set; }
    public string? Barcode { get; set; }
    public string? OzonBarcode { get; set; }
    public int? Prime { get; set; }
    public int? Retail { get; set; }
    public int? Marketplace { get; set; }
    public int? Wholesale { get; set; }
    public decimal? Website { get; set; }
    public List<string> Photos { get; set; } = [];
    /// <summary>Materials per candle: material id and amount in the material's unit.</summary>
    public List<CompositionLine> Composition { get; set; } = [];
}

public sealed record CompositionLine(long MaterialId, decimal Amount);

/// <summary>A warehouse of finished goods (склад); inactive ones stay for the history that names them.</summary>
public sealed partial class Warehouse
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Activ { get; set; } = true;
}

/// <summary>Finished goods of one product in one warehouse (остаток).</summary>
public sealed partial class StockRow
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public long WarehouseId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>A material (расходник): stock in its unit (граммы, штуки, сантиметры) and the unit cost in rubles.</summary>
public sealed partial class Material
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Metrica { get; set; } = string.Empty;
    public decimal Stock { get; set; }
    public decimal UnitCost { get; set; }
}
