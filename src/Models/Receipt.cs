namespace BrireLor.Models
{
    public class Receipt
    {
        public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();

        /// <summary>
        /// Recomputed on every read. Summing ints throws OverflowException if the total exceeds
        /// int.
        /// </summary>
        public int Total => Items.Sum(x => x.Sum);

        public long IdSklada { get; set; }
    }

    public class ReceiptForShipment
    {
        public List<ReceiptItem> Items { get; set; } = new List<ReceiptItem>();

        public int Total => Items.Sum(x => x.Sum);

        public long IdSkladaFrom { get; set; }

        public long IdSkladaTo { get; set; }
    }
}
