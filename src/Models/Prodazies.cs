/*
 * Settable data holder whose date field is a DateOnly, so it carries no time of day.
 */
namespace BrireLor.Models;

public class Prodazies
{
    public string номер { get; set; }
    public DateOnly дата { get; set; }
    public string склад { get; set; }
    public int сумма { get; set; }
    public string способ_оплаты { get; set; }
}
