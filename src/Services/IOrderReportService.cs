/*
 * Contract for keeping one report per order: read it, replace it, or remove it.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ReportMetricsPlugin.Models;

namespace Resto.Front.Api.ReportMetricsPlugin.Services
{
    interface IOrderReportService
    {
        OrderReport GetRelatedOrderReport(IOrder order);
        void SetRelatedOrderReport(IOrder order, OrderReport orderReport);
        bool RemoveRelatedOrderReport(IOrder order);
    }
}
