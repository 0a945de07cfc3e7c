/*
 * Watches order changes and records how much was removed from each new order between successive
 * versions. A cache holds the last seen version per id, seeded with all orders at construction,
 * and each change is compared to it on non-deleted item quantity and result sum. A drop in either
 * is merged with any existing report and stored, in the before-total or after-total fields
 * depending on whether the order carries the total-time external data. The cache then advances to
 * the new version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ReportMetricsPlugin.Extensions;
using Resto.Front.Api.ReportMetricsPlugin.Models;
using Resto.Front.Api.ReportMetricsPlugin.Services;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.ReportMetricsPlugin.NotificationHandlers
{
    internal class OrderChangedHandler : IDisposable
    {
        private const string TotalTimeKey = "TotalTimeStamp";

        private readonly IDisposable _subscription;
        private readonly IOperationService _operationService;
        private readonly ILog _log;
        private readonly IOrderReportService _orderReportService;
        private readonly IDictionary<Guid, IOrder> _orders;

        public OrderChangedHandler(
            IOperationService operationService,
            INotificationService notificationService,
            ILog log,
            IOrderReportService orderReportService)
        {
            _operationService = operationService;
            _log = log;
            _orderReportService = orderReportService;

            var orders = operationService.GetOrders();
            _orders = orders.ToDictionary(o => o.Id);
            _subscription = notificationService.OrderChanged.Subscribe(OnOrderChanged);
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }

        private void OnOrderChanged(EntityChangedEventArgs<IOrder> entity)
        {
            try
            {
                // Deleted orders and any order no longer New leave the cache; removing an absent
                // id is harmless.
                if (entity.EventType == EntityEventType.Deleted || entity.Entity.Status != OrderStatus.New)
                {
                    _orders.Remove(entity.Entity.Id);
                    return;
                }

                var orderToSave = entity.Entity;
                // A first sighting only becomes the baseline, since there is nothing to compare it
                // with yet.
                if (!_orders.ContainsKey(orderToSave.Id))
                {
                    _orders.Add(orderToSave.Id, orderToSave);
                    return;
                }

                var oldOrder = _orders[orderToSave.Id];

                var oldOrderAmount = oldOrder.GetNotDeletedItemsAmount();
                var newOrderAmount = orderToSave.GetNotDeletedItemsAmount();

                // Example: old quantity 3 and sum 300 going to new quantity 2 and sum 200 records
                // 1 and 100. If only one figure falls, the other difference comes out negative or
                // zero.
                if (newOrderAmount >= oldOrderAmount && orderToSave.ResultSum >= oldOrder.ResultSum) // nothing was deleted
                {
                    _orders[orderToSave.Id] = orderToSave;
                    return;
                }

                var orderTotalTimeStamp = _operationService.TryGetOrderExternalDataByKey(orderToSave, TotalTimeKey);
                // A missing or blank marker means the change happened before the total was taken.
                if (string.IsNullOrWhiteSpace(orderTotalTimeStamp))
                {
                    var orderReport = new OrderReport
                    {
                        BeforeTotalDeletedSum = oldOrder.ResultSum - orderToSave.ResultSum,
                        BeforeTotalDeletedAmount = oldOrderAmount - newOrderAmount,
                    };

                    CalculateAndSet(orderToSave, orderReport);
                }
                else
                {
                    var orderReport = new OrderReport
                    {
                        AfterTotalDeletedSum = oldOrder.ResultSum - orderToSave.ResultSum,
                        AfterTotalDeletedAmount = oldOrderAmount - newOrderAmount,
                        IsTotalTimeStampSet = true
                    };

                    CalculateAndSet(orderToSave, orderReport);
                }

                _orders[orderToSave.Id] = orderToSave;
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the cached version then stays as it was.
                _log.Error("OnOrderChanged catched exception", ex);
            }
        }

        /// <summary>
        /// Adds any stored report into the new one and writes the result back, so repeated
        /// deletions accumulate.
        /// </summary>
        private void CalculateAndSet(IOrder order, OrderReport newOrderReport)
        {
            var currentOrderReport = _orderReportService.GetRelatedOrderReport(order);
            if (currentOrderReport != null)
            {
                newOrderReport.Merge(currentOrderReport);
            }

            _orderReportService.SetRelatedOrderReport(order, newOrderReport);
        }
    }
}
