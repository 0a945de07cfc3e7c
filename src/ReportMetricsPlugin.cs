/*
 * Plugin entry point that wires one report service into both notification handlers, so reports
 * stored on order changes are read back at billing. Both handlers sit in one composite disposable.
 * Disposing the plugin disposes them and so ends their subscriptions, and any exception raised
 * while doing so is logged instead of propagated.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.ReportMetricsPlugin.NotificationHandlers;
using Resto.Front.Api.ReportMetricsPlugin.Services;

namespace Resto.Front.Api.ReportMetricsPlugin
{
    [PluginLicenseModuleId(21055001)]
    public class ReportMetricsPlugin : IFrontPlugin
    {
        private readonly CompositeDisposable _disposables;

        public ReportMetricsPlugin()
        {
            var notificationService = PluginContext.Notifications;
            var operationService = PluginContext.Operations;
            var log = PluginContext.Log;

            // A single instance is shared by both handlers.
            var orderReportService = new OrderReportService(operationService);

            _disposables = new CompositeDisposable
            (
                new OrderChangedHandler(operationService, notificationService, log, orderReportService),
                new BeforeOrderBillHandler(operationService, notificationService, orderReportService)
            );
        }

        public void Dispose()
        {
            try
            {
                _disposables?.Dispose();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Exception occured during dispose of plugin instance", e);
            }
        }
    }
}
