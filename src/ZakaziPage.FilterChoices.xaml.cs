/*
 * Holds fixed Russian label lists for order type, source, status and payment status as static
 * arrays shared by every ZakaziPage instance.
 */
using Microsoft.Maui.Controls;

namespace BrireLor
{
    public partial class ZakaziPage : ContentPage
    {
        /// <summary>
        /// Index 0 of each array is an "all" or "any" label, not a real category value.
        /// </summary>
        private static readonly string[] OrderTypes   = { "Все типы", "Частный", "Поставка" };
        private static readonly string[] Sources      = { "Все источники", "Приложение", "Сайт", "Ozon" };
        private static readonly string[] Statuses     = { "Все статусы", "Создан", "В сборке", "В доставке", "Выполнен", "Отменён" };
        private static readonly string[] PaymentStatuses = { "Любая оплата", "Не оплачено", "Частично оплачено", "Оплачено", "Возвращено" };
    }
}
