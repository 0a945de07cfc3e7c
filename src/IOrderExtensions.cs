using Resto.Front.Api.Data.Orders;
using System.Linq;

namespace Resto.Front.Api.ReportMetricsPlugin
{
    /// <summary>
    /// Extension methods for IOrder.
    /// </summary>
    internal static class IOrderExtensions
    {
        /// <summary>
        /// Gets amount of not deleted items in order
        /// </summary>        
        public static decimal GetNotDeletedItemsAmount(this IOrder order)
        {
            // OfType skips items that are not product items; an order with no matching items sums
            // to 0, since Sum over an empty sequence returns zero.
            return order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Sum(i => i.Amount);
        }
    }
}
