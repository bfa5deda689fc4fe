/*
 * ProdaziRequest holds the filters for a sales list, and ProdaziDTO is one listed document with
 * its warehouse name. SalesFilter keeps a single ProdaziRequest that every reader shares and
 * changes in place.
 */
using System;

namespace BrireLor.Models
{
    public class ProdaziRequest
    {
        public string mode { get; set; } = "test";
        public long sklad { get; set; } = 1;
        /// <summary>
        /// By default the date window runs from one calendar month before today to today, and both
        /// ends are computed when the instance is built.
        /// </summary>
        public DateOnly? datefrom { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddMonths(-1));
        public DateOnly? dateto { get; set; } = DateOnly.FromDateTime(DateTime.Today);

        public int? summfrom { get; set; }
        public int? summto { get; set; }
        public string? paymenttype { get; set; }
    }
    public class ProdaziDTO
    {

        public string? nomber { get; set; } = string.Empty;
        public DateOnly? date { get; set; }
        public int summa { get; set; }
        public string paymenttype { get; set; }
        public long idsklada { get; set; }
        public string? skladname { get; set; }
    }
    /// <summary>
    /// Глобальный контейнер для синхронизации фильтра между экранами.
    /// </summary>
    public static class SalesFilter
    {
        /// <summary>
        /// Getter-only, so the instance itself is never replaced; its default dates are fixed when
        /// it is first created and do not move afterwards.
        /// </summary>
        public static ProdaziRequest Current { get; } = new ProdaziRequest();
    }
}
