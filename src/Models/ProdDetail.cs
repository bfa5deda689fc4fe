/*
 * Plain data class with settable properties: a long identifier, three strings and two int values,
 * with no validation.
 */
namespace BrireLor.Models
{
    public class ProdDetail
    {
        public long id{ get; set; }
        public string номер { get; set; }
        public string категория{ get; set; }
        public string наименование{ get; set; }
        public int количество {  get; set; }
        public int стоимость { get; set; }
    }
}
