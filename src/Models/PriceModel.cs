/*
 * Holds two flat price-row shapes. PriceModel has lower-case English keys and a nullable decimal
 * website price. Price has Russian keys and integer columns only, including a с_налогом column
 * that PriceModel lacks.
 */
namespace BrireLor.Models
{
    public class PriceModel
    {
        public string name { get; set; }
        public string category { get; set; }
        public int prime { get; set; }
        public int retail { get; set; }
        public int marketplace { get; set; }
        public int wholesale { get; set; }
        public decimal? website { get; set; }
    }

    /// <summary>
    /// Price row of the older services (paths "api/price/..."), keyed in Russian.
    /// </summary>
    public class Price
    {
        public string наименование { get; set; }
        public string категория { get; set; }
        public int себестоимость { get; set; }
        public int розница { get; set; }
        public int с_налогом { get; set; }
        public int маркетплейсы { get; set; }
        public int оптовая { get; set; }
    }
}
