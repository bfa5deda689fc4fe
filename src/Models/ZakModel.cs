/*
 * Two plain data classes; номер is the only property name both define, so it is the one field that
 * can link a ZakDetail to a Zakaz.
 */
using System;

namespace BrireLor.Models
{
    public class Zakaz
    {
        /// <summary>
        /// The null! initializer only silences nullable warnings, so the property still holds null
        /// until it is set.
        /// </summary>
        public string номер { get; set; } = null!;
        public string заказчик { get; set; } = null!;
        /// <summary>
        /// DateOnly, from System, keeps a calendar date with no time part.
        /// </summary>
        public DateOnly дата_заказа { get; set; }
        public string контакт { get; set; } = null!;
        public int сумма { get; set; }
        public string тип_оплаты { get; set; } = null!;
        public string статус_оплаты { get; set; } = null!;
        public string статус { get; set; } = null!;
        public string комментарий { get; set; } = null!;
        public string доставка { get; set; } = null!;
    }
    public class ZakDetail
    {
        public long id { get; set; }
        public string номер { get; set; } = null!;
        public string наименование { get; set; } = null!;
        public string категория { get; set; } = null!;
        public int количество { get; set; }
        public int стоимость { get; set; }
        public string под_заказ { get; set; } = null!;
    }
}
