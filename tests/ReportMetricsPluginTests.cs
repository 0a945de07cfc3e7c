/*
 * Drives the report-metrics plug-in through the in-memory host to check the deletion figures it
 * writes. Each xUnit test gets a fresh instance, whose constructor fills PluginContext and starts
 * the plug-in, and whose Dispose stops it. Tests store order snapshots through the Open and Delete
 * helpers, which raise OrderChanged, then print a pre-check or a bill. Results are read back from
 * the order's external data (BeforeTotal and AfterTotal DeletedAmount and DeletedSum, in invariant
 * culture) and from the custom data key "OrderReport." plus the order Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

// PluginContext is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.ReportMetricsPlugin.Tests
{
    /// <summary>
    /// Each test starts the plug-in on the stand-in host as the host does, drives orders through it and
    /// reads what the plug-in left in the order's external data and in the custom data.
    /// </summary>
    public sealed class ReportMetricsPluginTests : IDisposable
    {
        private readonly NotificationService _notifications = new NotificationService();
        private readonly OperationService _operations;
        /// <summary>
        /// Not readonly: OrderOpenBeforeStartIsComparedOnFirstChange replaces it, and Dispose then
        /// stops the replacement.
        /// </summary>
        private ReportMetricsPlugin _plugin;

        public ReportMetricsPluginTests()
        {
            _operations = new OperationService(_notifications);
            PluginContext.Operations = _operations;
            PluginContext.Notifications = _notifications;
            PluginContext.Log = new ErrorLog();
            _plugin = new ReportMetricsPlugin();
        }

        public void Dispose()
        {
            // In tests that already disposed the plug-in, this disposes it a second time.
            _plugin.Dispose();
        }

        #region Deletions before the total stamp

        [Fact]
        public void DeletionBeforeTotalIsWrittenAtBill()
        {
            // Deleting index 1 of (3×100, 2×100) removes 2 units at 100: amount 2, sum 200; with
            // no pre-check printed, no AfterTotal key is written.
            var orderId = Open((3m, 100m), (2m, 100m));
            Delete(orderId, 1);

            var data = Bill(orderId);

            Assert.Equal(2m, Figure(data, "BeforeTotalDeletedAmount"));
            Assert.Equal(200m, Figure(data, "BeforeTotalDeletedSum"));
            Assert.False(data.ContainsKey("AfterTotalDeletedAmount"));
            Assert.False(data.ContainsKey("AfterTotalDeletedSum"));
        }

        [Fact]
        public void SecondDeletionAddsToFirst()
        {
            // Index 1 (2×100) and index 2 (1×50) are deleted: amount 2+1 = 3, sum 200+50 = 250.
            var orderId = Open((3m, 100m), (2m, 100m), (1m, 50m));
            Delete(orderId, 1);
            Delete(orderId, 2);

            var data = Bill(orderId);

            Assert.Equal(3m, Figure(data, "BeforeTotalDeletedAmount"));
            Assert.Equal(250m, Figure(data, "BeforeTotalDeletedSum"));
        }

        [Fact]
        public void FiguresAreWrittenInInvariantCulture()
        {
            // The current culture uses a comma as decimal separator, so a figure formatted with it
            // would read "1,5"; finally restores the culture for later tests.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            var previousCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = culture;
            try
            {
                var orderId = Open((1.5m, 10m), (1m, 10m));
                Delete(orderId, 0);

                Assert.Equal("1.5", Bill(orderId)["BeforeTotalDeletedAmount"]);
            }
            finally
            {
                CultureInfo.CurrentCulture = previousCulture;
            }
        }

        #endregion

        #region Deletions after the total stamp

        [Fact]
        public void DeletionAfterTotalIsKeptApartFromBefore()
        {
            // Index 0 (3×100) is deleted before PrintPreCheck stamps TotalTimeStamp and index 1
            // (2×100) after, giving before 3/300 and after 2/200.
            var orderId = Open((3m, 100m), (2m, 100m), (1m, 100m));
            Delete(orderId, 0);
            _operations.PrintPreCheck(orderId);
            Delete(orderId, 1);

            var data = Bill(orderId);

            Assert.Equal(3m, Figure(data, "BeforeTotalDeletedAmount"));
            Assert.Equal(300m, Figure(data, "BeforeTotalDeletedSum"));
            Assert.Equal(2m, Figure(data, "AfterTotalDeletedAmount"));
            Assert.Equal(200m, Figure(data, "AfterTotalDeletedSum"));
        }

        #endregion

        #region At the bill

        [Fact]
        public void OrderWithoutDeletionsGetsNoExternalData()
        {
            var orderId = Open((3m, 100m));

            // Without deletions the bill leaves the external data empty.
            Assert.Empty(Bill(orderId));
        }

        [Fact]
        public void StoredReportIsGoneAfterBill()
        {
            var orderId = Open((3m, 100m), (2m, 100m));
            Delete(orderId, 1);
            // The report is kept in custom data once a deletion is seen, and removed at the bill.
            Assert.NotNull(Report(orderId));

            Bill(orderId);

            Assert.Null(Report(orderId));
        }

        [Fact]
        public void BillWithStaleSnapshotIsWrittenToReloadedOrder()
        {
            var orderId = Open((3m, 100m), (2m, 100m));
            Delete(orderId, 1);
            // staleOrder predates the added item, so a session built on it would fail in
            // SubmitChanges with EntityModifiedException; the figure still being written shows the
            // write went to the current snapshot.
            var staleOrder = Current(orderId);
            _operations.StoreOrder(staleOrder.AddItem(1m, 100m));

            _notifications.RaiseBeforeOrderBill(staleOrder, _operations);

            Assert.Equal(2m, Figure(_operations.GetOrderExternalData(orderId), "BeforeTotalDeletedAmount"));
        }

        [Fact]
        public void OrderHeldAtAnotherTerminalEndsRetriesWithNothingWritten()
        {
            var orderId = Open((3m, 100m), (2m, 100m));
            Delete(orderId, 1);
            // Hold makes every SubmitChanges throw EntityAlreadyInUseException; the test expects
            // nothing written and the stored report removed all the same.
            _operations.Hold(orderId);

            Assert.Empty(Bill(orderId));
            Assert.Null(Report(orderId));
        }

        #endregion

        #region Tracking

        [Fact]
        public void OrderOpenBeforeStartIsComparedOnFirstChange()
        {
            // The order is opened while no plug-in listens, so the new plug-in sees only the
            // deletion.
            _plugin.Dispose();
            var orderId = Open((3m, 100m), (2m, 100m));
            _plugin = new ReportMetricsPlugin();

            Delete(orderId, 1);

            Assert.NotNull(Report(orderId));
        }

        [Fact]
        public void OrderThatLeftNewIsTrackedNoMore()
        {
            var orderId = Open((3m, 100m), (2m, 100m));
            // The status is stored directly rather than through PrintBill, so BeforeOrderBill is
            // not raised.
            _operations.StoreOrder(Current(orderId).WithStatus(OrderStatus.Bill));

            Delete(orderId, 1);

            Assert.Null(Report(orderId));
        }

        [Fact]
        public void DeletedOrderIsTrackedNoMore()
        {
            var orderId = Open((3m, 100m), (2m, 100m));
            var order = Current(orderId);
            _operations.RemoveOrder(orderId);

            // The Id is no longer stored after RemoveOrder, so this store raises Created, not
            // Updated.
            _operations.StoreOrder(order.DeleteItem(1));

            Assert.Null(Report(orderId));
        }

        [Fact]
        public void NoChangeIsRecordedAfterDispose()
        {
            var orderId = Open((3m, 100m), (2m, 100m));
            _plugin.Dispose();

            Delete(orderId, 1);

            Assert.Null(Report(orderId));
        }

        #endregion

        /// <summary>
        /// Opens an order and adds its items one change at a time, as a waiter does.
        /// </summary>
        private Guid Open(params (decimal Amount, decimal Price)[] items)
        {
            // Each StoreOrder raises OrderChanged: Created for the empty order, then Updated once
            // for each added item.
            var order = Order.Open();
            _operations.StoreOrder(order);
            foreach (var item in items)
            {
                order = order.AddItem(item.Amount, item.Price);
                _operations.StoreOrder(order);
            }

            return order.Id;
        }

        private Order Current(Guid orderId)
        {
            return (Order)_operations.GetOrderById(orderId);
        }

        private void Delete(Guid orderId, int index)
        {
            // DeleteItem works on the current snapshot, with a zero-based index.
            _operations.StoreOrder(Current(orderId).DeleteItem(index));
        }

        private IReadOnlyDictionary<string, string> Bill(Guid orderId)
        {
            // PrintBill raises BeforeOrderBill before it stores the order with status Bill.
            _operations.PrintBill(orderId);
            return _operations.GetOrderExternalData(orderId);
        }

        private string Report(Guid orderId)
        {
            return _operations.TryGetCustomData("OrderReport." + orderId);
        }

        private static decimal Figure(IReadOnlyDictionary<string, string> data, string key)
        {
            return decimal.Parse(data[key], CultureInfo.InvariantCulture);
        }
    }
}
