/*
 * Plain data record pairing an integer summa with two long ids and three string labels.
 */
namespace BrireLor.Models
{
    public class RashodyModel
    {
        public long id { get; set; }
        public long idsklada { get; set; }
        public string year { get; set; }
        public string mounth { get; set; }
        public string category { get; set; }
        public int summa { get; set; }

    }
}
