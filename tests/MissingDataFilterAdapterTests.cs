/*
 * Runs frames through the missing-data filter for two PMUs and checks by tag which measurements
 * are passed on. A device is dropped only when all its measurements in a frame are missing,
 * whether as NaN, zero or status flags with masked bits. Measurements without metadata are kept,
 * and a read-only batch is left untouched and counted as skipped.
 */
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using System;
using System.Collections.Generic;
using Xunit;

namespace EvdaLia.Tests
{
    public class MissingDataFilterAdapterTests
    {
        private const string Adapter = "MissingDataFilterAdapter";

        /// <summary>
        /// Every point whose device starts with PMU is an input, so all four rows are filtered.
        /// </summary>
        internal const string Settings = "inputMeasurementKeys={FILTER ActiveMeasurements WHERE Device LIKE 'PMU%'}";

        internal static Host NewHost() =>
            new Host("PMU1-FREQ,FREQ,,PMU1", "PMU1-VM,VPHM,+,PMU1", "PMU1-FLAGS,FLAG,,PMU1", "PMU2-FREQ,FREQ,,PMU2");

        [Fact]
        public void DeviceWithOnlyMissingValues_IsRemoved()
        {
            Host host = NewHost();
            // PMU1's NaN and zero both count as missing, so both its points are removed.
            List<IMeasurement> output = host.Run(host.Start(Adapter, Settings), "0 PMU1-FREQ=NaN PMU1-VM=0 PMU2-FREQ=50");

            Assert.Equal("PMU2-FREQ", host.Tags(output));
        }

        [Fact]
        public void StatusFlags_AreMissingWhenMaskedBitsAreSet()
        {
            Host host = NewHost();
            // At 0, flag 4 hits the default mask and FREQ is zero, so PMU1 goes. At 500, flag 0
            // counts as a value.
            List<IMeasurement> output = host.Run(host.Start(Adapter, Settings), "0 PMU1-FLAGS=4 PMU1-FREQ=0", "500 PMU1-FLAGS=0 PMU1-FREQ=0");

            Assert.Equal("500=0", host.Series(output, "PMU1-FLAGS"));

            // With StatusMask=3, 4 AND 3 is 0, so the flag is a value.
            output = host.Run(host.Start(Adapter, $"{Settings}; StatusMask=3"), "0 PMU1-FLAGS=4 PMU1-FREQ=0");

            Assert.Equal("0=4", host.Series(output, "PMU1-FLAGS"));
        }

        [Fact]
        public void DeviceWithAnyValue_AndMeasurementWithoutMetadata_AreKept()
        {
            Host host = NewHost();
            List<List<IMeasurement>> batches = host.Batches("0 PMU1-FREQ=NaN PMU1-VM=230000 PMU1-FLAGS=4");
            // Its new signal ID has no metadata row, so Tags shows it as "?".
            batches[0].Add(new Measurement { Key = MeasurementKey.LookUpBySignalID(Guid.NewGuid()), Value = double.NaN, Timestamp = batches[0][0].Timestamp });

            List<IMeasurement> output = EvdaLia.Example.Program.Route(host.Start(Adapter, Settings), batches);

            Assert.Equal("? PMU1-FLAGS PMU1-FREQ PMU1-VM", host.Tags(output));
        }

        [Fact]
        public void ReadOnlyCollection_IsLeftAsItIsAndCountedAsSkipped()
        {
            Host host = NewHost();
            FilterAdapterBase adapter = (FilterAdapterBase)host.Start(Adapter, Settings);
            // An array is a read-only collection, so nothing can be removed from it.
            IMeasurement[] batch = host.Batches("0 PMU1-FREQ=NaN PMU1-VM=0")[0].ToArray();

            adapter.HandleNewMeasurements(batch);

            Assert.Equal("PMU1-FREQ PMU1-VM", host.Tags(batch));
            Assert.Equal("0 processed, 2 skipped", adapter.GetShortStatus(30).Trim());
        }
    }
}
