/*
 * Runs the calculation alarm adapter through a test host on small frame scripts and checks each
 * output signal's timestamped values. Each script line is a millisecond offset followed by
 * TAG=value pairs. Host.Series reads one output's values back as "offset=value" pairs to compare
 * against.
 */
using GSF.TimeSeries;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace EvdaLia.Tests
{
    public class CalculationAlarmAdapterTests
    {
        private const string Adapter = "CalculationAlarmAdapter";
        private const string Quality = "QUALITY-STATUS:PMU1";
        private const string Energy = "MAS!OSCILLATIONDETECTION-PMU1-BAND1ENERGY";

        /// <summary>
        /// Two frames per second puts frame slots at 0 and 500 ms, which is why the scripts step by
        /// 500.
        /// </summary>
        private static readonly string Settings = $"{Host.Outputs}; framesPerSecond=2; lagTime=1";

        internal static Host NewHost() =>
            new Host($"{Quality},CALC,,", "REFANGLE,VPHA,+,REF", "PMU1-VPHA,VPHA,+,PMU1", $"{Energy},CALC,,MAS");

        [Fact]
        public void AngleDifferenceAndBandEnergy_RaiseAlarmsAfterTheirDelays()
        {
            Host host = NewHost();
            // The angle pair differs by 60° from 0 ms, so its alarm rises once the 1 s delay has
            // passed, at 1000. The energy alarm uses a 0.5 s delay and rises at 500.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; AngleAlarmDelay=1; Band1AlarmDelay=0.5"),
                $"0 {Quality}=1 REFANGLE=0 PMU1-VPHA=60 {Energy}=200",
                $"500 {Quality}=1 REFANGLE=0 PMU1-VPHA=60 {Energy}=200",
                $"1000 {Quality}=1 REFANGLE=0 PMU1-VPHA=60");

            Assert.Equal("0=0 500=0 1000=1", host.Series(output, "OUT1"));
            Assert.Contains("1000=1", host.Series(output, "OUT2"));
            Assert.Equal("0=0 500=1 1000=1", host.Series(output, "OUT3"));
            Assert.Equal("0=0 500=1 1000=1", host.Series(output, "OUT0"));
        }

        [Fact]
        public void Initialize_ThrowsWithTooFewOutputsOrNoQualityStatus()
        {
            // Two outputs are too few for this adapter. The second host's metadata has no quality
            // status row; both cases must throw.
            Assert.Throws<ArgumentException>(() => NewHost().Start(Adapter, "outputMeasurements={OUT0;OUT1}"));
            Assert.Throws<ArgumentException>(() => new Host("REFANGLE,VPHA,+,REF", "PMU1-VPHA,VPHA,+,PMU1").Start(Adapter, Host.Outputs));
        }

        [Fact]
        public void ConfiguredInputs_AreUsedAsGiven()
        {
            Host host = new Host($"{Quality},CALC,,", "REFANGLE,VPHA,+,REF", "PMU1-VPHA,VPHA,+,PMU1", "PMU2-VPHA,VPHA,+,PMU2");
            // Braces keep the semicolons inside the one inputMeasurementKeys value, and the
            // tripled braces in the interpolated string produce a single literal brace. PMU2 (90°
            // from the reference) alarms even though PMU1 matches the reference, so the configured
            // inputs replace any default choice.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; AngleAlarmDelay=0; inputMeasurementKeys={{{Quality};REFANGLE;PMU2-VPHA}}"),
                $"0 {Quality}=1 REFANGLE=0 PMU1-VPHA=0 PMU2-VPHA=90");

            Assert.Equal("0=1", host.Series(output, "OUT1"));
        }

        [Fact]
        public void BadQuality_RestartsTheDelay()
        {
            Host host = NewHost();
            // Quality drops to 0 only in the frame at 1000 ms. The 1 s delay counts again from
            // 1500, so the alarm rises at 2500.
            IEnumerable<string> frames = Enumerable.Range(0, 7).Select(i => $"{i * 500} {Quality}={(i == 2 ? 0 : 1)} REFANGLE=0 PMU1-VPHA=60");
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; AngleAlarmDelay=1"), frames.ToArray());

            Assert.Equal("0=0 500=0 1000=0 1500=0 2000=0 2500=1 3000=1", host.Series(output, "OUT1"));
        }

        [Fact]
        public void AngleDifference_WrapsAroundTheCircle()
        {
            Host host = NewHost();
            // The difference is taken around the circle, so 170° and -170° are 20° apart, while
            // 100° and -100° are 160° apart.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; AngleAlarmDelay=0"),
                $"0 {Quality}=1 REFANGLE=170 PMU1-VPHA=-170",
                $"500 {Quality}=1 REFANGLE=100 PMU1-VPHA=-100");

            Assert.Equal("0=0 500=1", host.Series(output, "OUT1"));
        }

        [Fact]
        public void EnergyValue_IsHeldAcrossTheFramesOfItsSecond()
        {
            Host host = NewHost();
            // At four frames per second the energy given at 0 ms still counts at 250, 500 and 750.
            // It no longer counts at 1000, which starts a new second.
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Host.Outputs}; framesPerSecond=4; lagTime=1; Band1AlarmDelay=0"),
                $"0 {Quality}=1 {Energy}=200", $"250 {Quality}=1", $"500 {Quality}=1", $"750 {Quality}=1", $"1000 {Quality}=1");

            Assert.Equal("0=1 250=1 500=1 750=1 1000=0", host.Series(output, "OUT3"));
        }

        [Fact]
        public void Summary_NeedsAnEnergyInputAndIgnoresTheAngleAlarm()
        {
            Host withoutEnergy = new Host($"{Quality},CALC,,", "REFANGLE,VPHA,+,REF", "PMU1-VPHA,VPHA,+,PMU1");
            List<IMeasurement> output = withoutEnergy.Run(withoutEnergy.Start(Adapter, $"{Settings}; AngleAlarmDelay=0"),
                $"0 {Quality}=1 REFANGLE=0 PMU1-VPHA=60");

            Assert.Equal("0=1", withoutEnergy.Series(output, "OUT1"));
            // Without an energy input, no summary values are produced at all.
            Assert.Equal("", withoutEnergy.Series(output, "OUT0"));

            Host host = NewHost();
            // An energy of 100 keeps the summary at 0 even while the angle alarm is 1.
            output = host.Run(host.Start(Adapter, $"{Settings}; AngleAlarmDelay=0"), $"0 {Quality}=1 REFANGLE=0 PMU1-VPHA=60 {Energy}=100");

            Assert.Equal("0=1 500=0", host.Series(output, "OUT1"));
            Assert.Equal("0=0 500=0", host.Series(output, "OUT0"));
        }

        [Fact]
        public void Event_IsSentOnlyWhenTheAlarmStateChanges()
        {
            Host host = NewHost();
            List<IMeasurement> output = host.Run(host.Start(Adapter, $"{Settings}; AngleAlarmDelay=0"),
                $"0 {Quality}=1 REFANGLE=0 PMU1-VPHA=60", $"500 {Quality}=1 REFANGLE=0 PMU1-VPHA=60",
                $"1000 {Quality}=1 REFANGLE=0 PMU1-VPHA=0", $"1500 {Quality}=1 REFANGLE=0 PMU1-VPHA=0");

            Assert.Equal("0=1 500=1 1000=0 1500=0", host.Series(output, "OUT1"));
            // OUT2 carries a value only when the angle alarm changes state.
            Assert.Equal("0=1 1000=0", host.Series(output, "OUT2"));
        }
    }
}
