/*
 * Receipt shapes for a sale and for a transfer between two warehouses. Both share one item type,
 * and the line sums and receipt totals are computed on each read rather than stored.
 */
namespace BrireLor.Models
{
    public class Receipt
    {
        public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();

        public int Total => Items.Sum(x => x.Sum);

        public long IdSklada { get; set; }
    }

    public class ReceiptItem
    {
        public long OstatokId { get; set; }
        public long IdTovara { get; set; }
        public string Articul { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Ozonbarcode { get; set; } = "";
        public int Price { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// An integer product, for example price 450 × quantity 3 = 1350; each Total adds these
        /// sums across its Items.
        /// </summary>
        public int Sum => Price * Quantity;
    }

    public class ReceiptForShipment
    {
        public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();

        public int Total => Items.Sum(x => x.Sum);

        public long IdSkladaFrom { get; set; }

        public long IdSkladaTo { get; set; }
    }
}
