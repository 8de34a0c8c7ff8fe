/*
 * Drives the measurement alarm adapter through a Host holding a frequency point and a voltage
 * point on PMU1, then reads each output point back as a series of timestamp=value pairs. The cases
 * check the status on OUT0, a frequency alarm on OUT1 after its delay, exclusive bounds, holding
 * over missing input, threshold order, and rejection of too few points.
 */
using GSF.TimeSeries;
using System;
using System.Collections.Generic;
using Xunit;

namespace EvdaLia.Tests
{
    public class MeasurementAlarmAdapterTests
    {
        private const string Adapter = "MeasurementAlarmAdapter";

        /// <summary>
        /// Two frames per second matches the 500 ms spacing of every frame below, and eleven
        /// outputs is the count the throwing case shows to be the minimum.
        /// </summary>
        internal static readonly string Settings = $"inputMeasurementKeys={{FREQ;VM}}; {Host.Outputs}; framesPerSecond=2; lagTime=1";

        internal static Host NewHost() => new Host("FREQ,FREQ,,PMU1", "VM,VPHM,+,PMU1");

        [Fact]
        public void GoodFrames_PublishStatusAndFrequencyOutsideBandRaisesAlarm()
        {
            Host host = NewHost();
            List<IMeasurement> output = host.Run(host.Start(Adapter, Settings),
                "0 FREQ=50 VM=230000", "500 FREQ=50 VM=230000", "1000 FREQ=51 VM=230000", "1500 FREQ=51 VM=230000", "2000 FREQ=51 VM=230000");

            Assert.Equal("0=1 500=1 1000=1 1500=1 2000=1", host.Series(output, "OUT0"));
            // Frequency 51 first arrives at 1000, and with the one-second default delay in the
            // status text the alarm shows only at 2000.
            Assert.Equal("0=0 500=0 1000=0 1500=0 2000=1", host.Series(output, "OUT1"));
            Assert.Equal("2000=1", host.Series(output, "OUT2"));
        }

        [Fact]
        public void Initialize_ThrowsWithTooFewInputsOrOutputs()
        {
            // One input, then ten outputs: each is one short.
            Assert.Throws<ArgumentException>(() => NewHost().Start(Adapter, $"inputMeasurementKeys={{FREQ}}; {Host.Outputs}"));
            Assert.Throws<ArgumentException>(() => NewHost().Start(Adapter, "inputMeasurementKeys={FREQ;VM}; outputMeasurements={OUT0;OUT1;OUT2;OUT3;OUT4;OUT5;OUT6;OUT7;OUT8;OUT9}"));
        }

        [Fact]
        public void Status_HasExclusiveBoundsAndNeedsBothValues()
        {
            Host host = NewHost();
            // With AntiChatterCount=0 each frame stands alone: 45.0, 10000 and a frame without VM
            // give 0, while 45.01 and 10000.01 just pass.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; AntiChatterCount=0"),
                "0 FREQ=50 VM=230000", "500 FREQ=45.0 VM=230000", "1000 FREQ=50 VM=10000", "1500 FREQ=50", "2000 FREQ=45.01 VM=10000.01");

            Assert.Equal("0=1 500=0 1000=0 1500=0 2000=1", host.Series(output, "OUT0"));
        }

        [Fact]
        public void AntiChatter_HoldsStatusAndLastValidValues()
        {
            Host host = NewHost();
            // FREQ is missing from 500 on, yet status and the alarm raised by 52 stay at 1 for two
            // frames before dropping at 1500.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; FrequencyThresholds={{t1={{min=49; max=51; delay=0}}}}; VoltageThresholds={{}}"),
                "0 FREQ=52 VM=230000", "500 VM=230000", "1000 VM=230000", "1500 VM=230000");

            Assert.Equal("0=1 500=1 1000=1 1500=0", host.Series(output, "OUT0"));
            Assert.Equal("0=1 500=1 1000=1 1500=0", host.Series(output, "OUT1"));
        }

        [Fact]
        public void Thresholds_RunInKeyOrderAndARaisedOneClearsTheLaterOnes()
        {
            Host host = NewHost();
            // t1 runs before t2 although listed second. 50.7 raises only t1 on OUT1; at 52 t2
            // would also be outside its band, but t1 being raised keeps OUT3 at 0.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; FrequencyThresholds={{t2={{min=49; max=51; delay=0}}; t1={{min=49.5; max=50.5; delay=0}}}}; VoltageThresholds={{}}"),
                "0 FREQ=50.7 VM=230000", "500 FREQ=52 VM=230000");

            Assert.Equal("0=1 500=1", host.Series(output, "OUT1"));
            Assert.Equal("0=0 500=0", host.Series(output, "OUT3"));
        }
    }
}
