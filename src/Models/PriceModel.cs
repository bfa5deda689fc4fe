namespace BrireLor.Models
{
    /// <summary>
    /// Channel prices are whole numbers. Only the website price is optional and may be fractional.
    /// </summary>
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
}
