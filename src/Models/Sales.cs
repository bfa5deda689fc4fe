/*
 * The header of one sale: document nomber, date, total summa, payment type and warehouse id.
 */
namespace BrireLor.Models
{
    public class Sales
    {
        public string nomber { get; set; }
        public DateOnly date { get; set; }
        public int summa { get; set; }
        public string paymenttype { get; set; }
        public long idsklada { get; set; }
    }
}
