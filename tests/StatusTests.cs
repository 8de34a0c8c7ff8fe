/*
 * Reads the Status text of both alarm adapters for their default thresholds, and the short status
 * of the missing-data filter after one frame.
 */
using GSF.TimeSeries.Adapters;
using Xunit;

namespace EvdaLia.Tests
{
    public class StatusTests
    {
        [Fact]
        public void Status_ListsThresholdsAndShortStatusCountsMeasurements()
        {
            // Only outputs are given, so the status lists the default thresholds.
            string calculation = CalculationAlarmAdapterTests.NewHost().Start("CalculationAlarmAdapter", Host.Outputs).Status;
            string measurement = MeasurementAlarmAdapterTests.NewHost().Start("MeasurementAlarmAdapter", MeasurementAlarmAdapterTests.Settings).Status;

            Assert.Contains("Angle Diff Threshold: Max=45; Delay=00:00:30", calculation);
            Assert.Contains("Band 1 Energy Threshold: Max=140; Delay=00:00:30", calculation);
            Assert.Contains("min=49.8; max=50.2; Delay=00:00:01", measurement);
            Assert.Contains("min=198000; max=246000; Delay=00:00:30", measurement);

            Host host = MissingDataFilterAdapterTests.NewHost();
            FilterAdapterBase filter = (FilterAdapterBase)host.Start("MissingDataFilterAdapter", MissingDataFilterAdapterTests.Settings);
            // PMU2's lone NaN point is removed, yet all three measurements count as processed.
            host.Run(filter, "0 PMU1-FREQ=50 PMU1-VM=0 PMU2-FREQ=NaN");

            Assert.Equal("3 processed, 0 skipped", filter.GetShortStatus(30).Trim());
        }
    }
}
