/*
 * Keeps each order's report as JSON in the operation service's custom data, keyed by the order id,
 * so any version of the same order reaches the same entry. Both UsingKey overloads build that key
 * and hand it to the supplied delegate.
 */
using System;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ReportMetricsPlugin.Models;

namespace Resto.Front.Api.ReportMetricsPlugin.Services
{
    internal class OrderReportService : IOrderReportService
    {
        private readonly IOperationService _operationService;
        public OrderReportService(IOperationService operationService)
        {
            _operationService = operationService;
        }

        private void UsingKey(IOrder order, Action<string> action)
        {
            // For example, an order with id X gets the key "OrderReport.X".
            var key = string.Format("{0}.{1}", "OrderReport", order.Id);
            action(key);
        }

        private T UsingKey<T>(IOrder order, Func<string, T> func)
        {
            var key = string.Format("{0}.{1}", "OrderReport", order.Id);
            return func(key);
        }

        public OrderReport GetRelatedOrderReport(IOrder order)
        {
            return UsingKey(order, key =>
            {
                var entityJson = _operationService.TryGetCustomData(key);
                // Missing or blank data is read as no report, which callers treat as nothing
                // recorded.
                if (string.IsNullOrWhiteSpace(entityJson))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<OrderReport>(entityJson);
            });
        }

        public void SetRelatedOrderReport(IOrder order, OrderReport orderReport)
        {
            UsingKey(order, key =>
            {
                // Replaces the whole stored report, so callers merge before writing.
                _operationService.AddOrUpdateCustomData(key, JsonConvert.SerializeObject(orderReport));
            });
        }

        public bool RemoveRelatedOrderReport(IOrder order)
        {
            return UsingKey(order, key =>
            {
                return _operationService.TryRemoveCustomData(key);
            });
        }
    }
}
