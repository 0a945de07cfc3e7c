/*
 * Sums the Amount of an order's product items not flagged deleted; items of any other type count
 * nothing.
 */
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.ReportMetricsPlugin.Extensions
{
    internal static class IOrderExtensions
    {
        public static decimal GetNotDeletedItemsAmount(this IOrder order)
        {
            return order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Sum(i => i.Amount);
        }
    }
}
