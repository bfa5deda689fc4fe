/*
 * StaffBonusQuoteRequest carries a customer id, a promo discount in rubles, the points requested
 * and the priced product lines. StaffBonusQuote carries back the bonus figures for that request,
 * including amounts before and after the discount and a Verified flag.
 */
namespace BrireLor.Models
{
    public sealed class StaffBonusQuoteRequest
    {
        public long CustomerId { get; set; }
        public int PromoDiscountRub { get; set; }
        public int RequestedPoints { get; set; }
        /// <summary>
        /// Lines starts as an empty list, so a request built without lines is not null.
        /// </summary>
        public List<StaffBonusQuoteLine> Lines { get; set; } = new();
    }

    public sealed class StaffBonusQuoteLine
    {
        public long ProductId { get; set; }
        public int UnitPriceRub { get; set; }
        public int Quantity { get; set; }
    }

    public sealed class StaffBonusQuote
    {
        public int Available { get; set; }
        public int Maximum { get; set; }
        public int Redeemed { get; set; }
        public int Earned { get; set; }
        public int GoodsAfterDiscount { get; set; }
        public int CashGoods { get; set; }
        public bool Verified { get; set; }
    }
}
