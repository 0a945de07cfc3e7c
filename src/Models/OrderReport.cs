/*
 * Carries the drops in item quantity and result sum recorded for one order, split into before and
 * after the total-time marker appeared, and folds another report into it.
 */
using System.Diagnostics;

namespace Resto.Front.Api.ReportMetricsPlugin.Models
{
    [DebuggerDisplay("TotalTimeStamp = {IsTotalTimeStampSet}, BeforeTotalDeletedSum = {BeforeTotalDeletedSum}, BeforeTotalDeletedAmount = {BeforeTotalDeletedAmount}, AfterTotalDeletedAmount = {AfterTotalDeletedAmount}, AfterTotalDeletedSum = {AfterTotalDeletedSum}")]
    internal class OrderReport
    {
        public bool IsTotalTimeStampSet { get; set; }
        public decimal BeforeTotalDeletedSum { get; set; }
        public decimal BeforeTotalDeletedAmount { get; set; }
        public decimal AfterTotalDeletedAmount { get; set; }
        public decimal AfterTotalDeletedSum { get; set; }

        public void Merge(OrderReport otherOrderReport)
        {
            // The flag is sticky: once either report saw the marker, the merged report keeps it
            // true, while each total is simply added.
            IsTotalTimeStampSet |= otherOrderReport.IsTotalTimeStampSet;
            BeforeTotalDeletedSum += otherOrderReport.BeforeTotalDeletedSum;
            BeforeTotalDeletedAmount += otherOrderReport.BeforeTotalDeletedAmount;
            AfterTotalDeletedAmount += otherOrderReport.AfterTotalDeletedAmount;
            AfterTotalDeletedSum += otherOrderReport.AfterTotalDeletedSum;
        }
    }
}
