/*
 * Just before an order is billed, copies its stored deletion report onto the order as external
 * data and then discards the report. The report comes from the shared report service, which the
 * order-change handler fills in earlier. Each pass opens an edit session, always adds the
 * before-total pair, adds the after-total pair only when the marker was seen, and submits. A lock
 * conflict waits and retries, a stale order is re-read and retried, and any other error ends the
 * loop; the report is removed whichever way the loop ends.
 */
using System;
using System.Globalization;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ReportMetricsPlugin.Services;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.ReportMetricsPlugin.NotificationHandlers
{
    internal class BeforeOrderBillHandler : IDisposable
    {
        #region Const

        /// <summary>
        /// Counts every pass, the first included: after the tenth failed pass attempts equals 10
        /// and the loop stops.
        /// </summary>
        private const int MaxAttempts = 10;
        private const int SleepTimeout = 50;
        /// <summary>
        /// External-data keys; their values are written with the invariant culture, so 12.5 stays
        /// "12.5" under any locale.
        /// </summary>
        private const string BeforeTotalDeletedSumKey = "BeforeTotalDeletedSum";
        private const string BeforeTotalDeletedAmountKey = "BeforeTotalDeletedAmount";
        private const string AfterTotalDeletedAmountKey = "AfterTotalDeletedAmount";
        private const string AfterTotalDeletedSumKey = "AfterTotalDeletedSum";

        #endregion

        private readonly IDisposable _subscription;
        private readonly IOperationService _operationService;
        private readonly IOrderReportService _orderReportService;

        public BeforeOrderBillHandler(
            IOperationService operationService,
            INotificationService notificationService,
            IOrderReportService orderReportService)
        {
            _subscription = notificationService.BeforeOrderBill.Subscribe(OnBeforeOrderBill);
            _operationService = operationService;
            _orderReportService = orderReportService;
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }

        private void OnBeforeOrderBill(
                (IOrder order, Data.Security.IUser user, IOperationService operationService, IViewManager viewManager) @event)
        {
            var attempts = 0;
            bool needTryAgain = false;
            bool needTotalOrderUpdate = false;
            // Edits go through the operation service delivered with the notification.
            var operationService = @event.operationService;
            var orderToSave = @event.order;
            do
            {
                try
                {
                    attempts++;
                    needTryAgain = false;
                    // Flags are cleared each pass, so a pass that submits without error ends the
                    // loop.
                    needTotalOrderUpdate = false;

                    var orderReport = _orderReportService.GetRelatedOrderReport(orderToSave);
                    // No stored report means no deletion was recorded; break skips straight to
                    // removal.
                    if (orderReport == null)
                    {
                        break;
                    }

                    var session = operationService.CreateEditSession();

                    session.AddOrderExternalData(BeforeTotalDeletedAmountKey, orderReport.BeforeTotalDeletedAmount.ToString(CultureInfo.InvariantCulture), true, orderToSave);
                    session.AddOrderExternalData(BeforeTotalDeletedSumKey, orderReport.BeforeTotalDeletedSum.ToString(CultureInfo.InvariantCulture), true, orderToSave);

                    if (orderReport.IsTotalTimeStampSet)
                    {
                        session.AddOrderExternalData(AfterTotalDeletedAmountKey, orderReport.AfterTotalDeletedAmount.ToString(CultureInfo.InvariantCulture), true, orderToSave);
                        session.AddOrderExternalData(AfterTotalDeletedSumKey, orderReport.AfterTotalDeletedSum.ToString(CultureInfo.InvariantCulture), true, orderToSave);
                    }

                    operationService.SubmitChanges(session, operationService.GetDefaultCredentials());
                }
                catch (EntityAlreadyInUseException exception)
                {
                    PluginContext.Log.Error(
                        $"Will try again after {SleepTimeout}ms for order {orderToSave.Id}, attempt - {attempts}",
                        exception);
                    needTryAgain = true;
                    Thread.Sleep(SleepTimeout);
                }
                catch (EntityModifiedException exception)
                {
                    PluginContext.Log.Error(
                        $"Update order {orderToSave.Id} required, attempt - {attempts}",
                        exception);

                    needTotalOrderUpdate = true;
                    // Re-reading gives the current version of the order for the next pass; the
                    // report is found again because its key depends only on the id.
                    orderToSave = operationService.GetOrderById(orderToSave.Id);
                }
                catch (Exception exception)
                {
                    // Leaves both flags false, so the loop stops after logging.
                    PluginContext.Log.Error(string.Empty, exception);
                }
            } while ((needTryAgain || needTotalOrderUpdate) && attempts < MaxAttempts);

            _orderReportService.RemoveRelatedOrderReport(orderToSave);
        }
    }
}
