/*
 * Shapes for one sale's lines: a stored line keyed by idtovara, a display line that carries
 * category and name instead of the id, and a response that wraps a document's nomber and summa
 * with its lines.
 */
using System.Collections.Generic;

namespace BrireLor.Models
{
    public class DetailProdazi
    {
        public long id { get; set; }
        public string nomber { get; set; } = string.Empty;
        public long idtovara { get; set; }
        public int cost { get; set; }
        public int quantity { get; set; }
    }
    public class DetailProdaziDTO
    {
        public int cost { get; set; }
        public int quantity { get; set; }
        public string category { get; set; }
        public string name { get; set; }
    }
    public class SaleDetailResponseDTO
    {
        public string nomber { get; set; } = string.Empty;
        public int summa { get; set; }

        /// <summary>
        /// Items starts as an empty list, so a response with no lines can be looped over without a
        /// null check.
        /// </summary>
        public List<DetailProdaziDTO> Items { get; set; } = new List<DetailProdaziDTO>();
    }
}
