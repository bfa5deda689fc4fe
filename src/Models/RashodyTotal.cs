/*
 * Plain holder for five integer totals, with no logic or validation of its own.
 */
namespace BrireLor.Models
{
    public class RashodyTotal
    {
        public int tax { get; set; }
        public int zakup { get; set; }
        public int inoe { get; set; }
        public int prod { get; set; }
         public int sebes { get; set; }
    }
}
