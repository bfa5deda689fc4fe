/*
 * OstatkiForProd holds one per-warehouse product row with three price fields and several
 * identifying strings. RegistrationSaleRequest bundles a Sales header, its receipt lines, a price
 * mode and optional bonus settings into one request.
 */
using System.Collections.Generic;

namespace BrireLor.Models
{
    public class OstatkiForProd
    {
        public long id { get; set; }
        public long idsklada { get; set; }
        public long idtovara { get; set; }
        public int ostatok { get; set; }
        public int retail { get; set; }
        public int marketplace { get; set; }
        public int wholesale { get; set; }
        /// <summary>
        /// The text fields start as empty strings rather than null, so a partly filled row can be
        /// shown or compared without null checks.
        /// </summary>
        public string articul { get; set; } = "";
        public string name { get; set; } = "";
        public string category { get; set; } = "";
        public string barcode { get; set; } = "";
        public string ozonbarcode { get; set; } = "";
    }
    public class RegistrationSaleRequest
    {
        public string mode { get; set; } = "test";
        public Sales sale { get; set; } = new Sales();
        public List<ReceiptItem> receiptItems { get; set; } = new();
        /// <summary>
        /// PriceMode defaults to "Retail", SiteCustomerId to null and RedeemPoints to 0 unless the
        /// caller sets them.
        /// </summary>
        public string PriceMode { get; set; } = "Retail";
        public long? SiteCustomerId { get; set; }
        public int RedeemPoints { get; set; }
    }
}
