using GSF;
using GSF.Configuration;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace EvdaLia
{
    /// <summary>
    /// Determines Status of a PMU based on voltage and frequency measurements, and applies alarm to data.
    /// </summary>
    [Description("RENLAVIO Measurement Alarms: Determines Status of a PMU based on voltage and frequency measurements and applies alarm/warnings to voltage magnitude and frequency.")]
    public partial class MeasurementAlarmAdapter : ActionAdapterBase
    {
        #region [ Members ]

        // Nested Types
        private class ThresholdDefinition
        {
            [ConnectionStringParameter]
            public double Min { get; set; }

            [ConnectionStringParameter]
            public double Max { get; set; }

            [ConnectionStringParameter]
            public double Delay { get; set; }

            /// <summary>
            /// Parses a single definition such as "min=49.8; max=50.2; delay=1" into Min, Max and
            /// Delay, with Delay given in seconds.
            /// </summary>
            public ThresholdDefinition(string definition)
            {
                new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(definition, this);
            }
        }

        private partial class Threshold
        {
            /// <summary>
            /// Holds one limit band and tracks when the value last left it, so an alarm is raised
            /// only after the excursion has lasted at least Delay.
            /// </summary>
            public Threshold(ThresholdDefinition definition)
            {
                Min = definition.Min;
                Max = definition.Max;
                // The definition gives Delay in seconds, so delay=300 becomes a five-minute hold
                // before the alarm is raised.
                Delay = TimeSpan.FromSeconds(definition.Delay);
            }

            public Threshold(string definition)
                : this(new ThresholdDefinition(definition))
            {
            }

            public double Min { get; }

            public double Max { get; }

            public TimeSpan Delay { get; }

            public Ticks? Trigger { get; private set; }

            public Ticks LastUpdate { get; private set; }

            public bool IsAlarmRaised
            {
                get
                {
                    // An alarm needs an active trigger plus elapsed time since it of at least
                    // Delay; with a zero delay it is raised on the same update that set the
                    // trigger.
                    return Trigger != null && TimeSinceTrigger >= Delay;
                }
            }

            private TimeSpan TimeSinceTrigger
            {
                get
                {
                    // The default only keeps this property total; IsAlarmRaised checks Trigger for
                    // null before using it.
                    return LastUpdate - (Trigger ?? default(Ticks));
                }
            }

            public void Clear()
            {
                // Clearing the trigger lowers the alarm at once, and the next excursion restarts
                // the delay from zero.
                Trigger = null;
            }

            /// <summary>
            /// Records the update time, and keeps the first time of a run of values outside
            /// [Min, Max] as Trigger. Any other value, NaN included, clears it.
            /// </summary>
            public void Update(double value, Ticks timestamp)
            {
                LastUpdate = timestamp;
                Trigger = value < Min || value > Max ? Trigger ?? timestamp : null;
            }

            public override string ToString()
            {
                return $"min={Min}; max={Max}; " +
                    $"Delay={Delay}; " +
                    $"Trigger={Trigger.GetValueOrDefault():yyyy-MM-dd HH:mm:ss.fffffff}; " +
                    $"{LastUpdate:yyyy-MM-dd HH:mm:ss.fffffff}";
            }
        }

        /// <summary>
        /// These values index OutputMeasurements, so Status must remain at position zero; threshold
        /// outputs follow from index 1.
        /// </summary>
        private enum Output
        {
            Status,
            AlarmStatus,
            AlarmEvent
        }

        // Constants

        /// <summary>
        /// Default value for <see cref="MaxStatusFrequency"/>.
        /// </summary>
        public const double DefaultMaximumFreq = 55.0;

        /// <summary>
        /// Default value for <see cref="MinStatusFrequency"/>.
        /// </summary>
        public const double DefaultMinimumFreq = 45.0;

        /// <summary>
        /// Default value for <see cref="MinStatusVoltage"/>.
        /// </summary>
        public const double DefaultMinimumVoltage = 10000.0;

        /// <summary>
        /// Default value for <see cref="AntiChatterCount"/>.
        /// </summary>
        public const int DefaultAntiChatterCount = 2;

        // The defaults for the threshold definitions as string constants
        // because you can't use the outer type's instance fields
        // to initialize the members of a nested type.

        /// <summary>
        /// Default value for <see cref="FrequencyThresholdDefinitions"/>.
        /// </summary>
        public const string DefaultFrequencyThresholdDefinitions =
            "t1={min=49.8; max=50.2; delay=1}; " +
            "t2={min=49.9; max=50.1; delay=300}; " +
            "t3={min=49.95; max=50.05; delay=900}";

        /// <summary>
        /// Default value for <see cref="VoltageThresholdDefinitions"/>.
        /// </summary>
        public const string DefaultVoltageThresholdDefinitions =
            "t1={min=187000; max=253000; delay=30}; " +
            "t2={min=198000; max=246000; delay=30}";

        // Fields
        private bool m_lastFrameStatus;
        /// <summary>
        /// Status last sent to output, which is held in place while the anti-chatter countdown
        /// runs.
        /// </summary>
        private bool m_lastPublishedStatus;
        /// <summary>
        /// Number of further frames the new status must persist before it is published; zero means
        /// the current frame status goes out directly.
        /// </summary>
        private int m_chatterCountdown;
        /// <summary>
        /// Last values from a frame that passed the plausibility check, substituted while a bad
        /// status is being held off.
        /// </summary>
        private double m_lastValidFrequency;
        private double m_lastValidVoltage;

        #endregion

        #region [ Properties ]

        /// <summary>
        /// Defines the minimum reasonable frequency in Hz.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMinimumFreq)]
        [Description("Defines the minimum reasonable frequency in Hz.")]
        public double MinStatusFrequency { get; set; }

        /// <summary>
        /// Defines the maximum reasonable frequency in Hz.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMaximumFreq)]
        [Description("Defines the maximum reasonable frequency in Hz.")]
        public double MaxStatusFrequency { get; set; }

        /// <summary>
        /// Defines the minimum reasonable voltage in V.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMinimumVoltage)]
        [Description("Defines the minimum reasonable voltage in V.")]
        public double MinStatusVoltage { get; set; }

        /// <summary>
        /// Defines the minimum number of points the status has to persist for it to change the output.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultAntiChatterCount)]
        [Description("Defines the minimum number of points the status has to persist for it to change the output.")]
        public int AntiChatterCount { get; set; }

        /// <summary>
        /// Defines the frequency thresholds that raise alarms.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultFrequencyThresholdDefinitions)]
        [Description("Defines the minimum number of points the status has to persist for it to change the output.")]
        [SettingName("FrequencyThresholds")]
        public string FrequencyThresholdDefinitions { get; set; } = string.Empty;

        /// <summary>
        /// Defines the voltage thresholds that raise alarms.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultVoltageThresholdDefinitions)]
        [Description("Defines the minimum number of points the status has to persist for it to change the output.")]
        [SettingName("VoltageThresholds")]
        public string VoltageThresholdDefinitions { get; set; } = string.Empty;

        /// <summary>
        /// Gets flag that determines if this <see cref="MeasurementAlarmAdapter"/> supports temporal processing.
        /// </summary>
        public override bool SupportsTemporalProcessing => false;

        /// <summary>
        /// Returns the detailed status of the <see cref="MeasurementAlarmAdapter"/>.
        /// </summary>
        public override string Status
        {
            get
            {
                // The thresholds are shown in evaluation order, which is the sorted key order set
                // by Parse.
                StringBuilder status = new StringBuilder(base.Status);

                status.AppendLine();
                status.AppendLine("Frequency Thresholds:");
                status.AppendLine();

                foreach (var threshold in FrequencyThresholds)
                {
                    status.AppendLine($"    {threshold}");
                }

                status.AppendLine();
                status.AppendLine("  Voltage Thresholds:");
                status.AppendLine();

                foreach (var threshold in VoltageThresholds)
                {
                    status.AppendLine($"    {threshold}");
                }

                return status.ToString();
            }
        }

        private List<Threshold> FrequencyThresholds { get; } = new List<Threshold>();

        private List<Threshold> VoltageThresholds { get; } = new List<Threshold>();

        /// <summary>
        /// One status output, then two outputs per threshold (level and change event); the defaults
        /// of 3 frequency and 2 voltage thresholds need 1 + 6 + 4 = 11 outputs.
        /// </summary>
        private int OutputCount => 1 + 2 * FrequencyThresholds.Count + 2 * VoltageThresholds.Count;

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Initializes <see cref="MeasurementAlarmAdapter"/>.
        /// </summary>
        public override void Initialize()
        {
            // Clearing first keeps a re-initialize from appending a second copy of each threshold
            // list.
            FrequencyThresholds.Clear();
            VoltageThresholds.Clear();

            // Definitions must be parsed before the threshold lists are built and before
            // OutputCount is checked against the outputs.
            new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(ConnectionString, this);
            base.Initialize();
            FrequencyThresholds.AddRange(Parse(FrequencyThresholdDefinitions));
            VoltageThresholds.AddRange(Parse(VoltageThresholdDefinitions));

            // Each threshold writes to fixed output positions, so too few outputs would fail later
            // during PublishFrame.
            if (OutputMeasurements.Length < OutputCount)
            {
                throw new ArgumentException("Too few output measurements compared to the number of thresholds defined for this adapter");
            }

            // Input 0 is read as frequency and input 1 as voltage magnitude.
            if (InputMeasurementKeys.Length < 2)
            {
                throw new ArgumentException("At least 2 input measurements (frequency and voltage magnitude) must be defined for this adapter");
            }

            // Beginning as healthy means a first bad frame counts as a change and starts the
            // anti-chatter countdown.
            m_lastFrameStatus = true;
            m_chatterCountdown = 0;
            m_lastValidFrequency = double.NaN;
            m_lastValidVoltage = double.NaN;
        }

        /// <summary>
        /// Publish the frame of time-aligned collection of measurements that arrived within the concentrator's defined <see cref="ActionAdapterBase.LagTime"/>.
        /// </summary>
        /// <param name="frame">Frame of measurements with the same timestamp that arrived within <see cref="ActionAdapterBase.LagTime"/> that are ready for processing.</param>
        /// <param name="index">Index of <see cref="IFrame"/> within a second ranging from zero to <c><see cref="FrameRate"/> - 1</c>.</param>
        /// <remarks>
        /// <para>
        /// This function should be overridden by any class that can process frames of time-aligned measurements.
        /// </para>
        /// <para>
        /// Note that the <see cref="IFrame.Measurements"/> dictionary of the provided <paramref name="frame"/> is
        /// a concurrent dictionary. This means it can be changed at any time by another thread - so any enumeration
        /// of this dictionary will need to be thread-safe.
        /// </para>
        /// </remarks>
        protected override void PublishFrame(IFrame frame, int index)
        {
            double frequency = double.NaN;
            double voltage = double.NaN;

            // A measurement missing from the frame leaves its value as NaN, which makes the frame
            // status false.
            if (frame.Measurements.TryGetValue(InputMeasurementKeys[0], out IMeasurement frequencyMeasurement))
            {
                frequency = frequencyMeasurement.AdjustedValue;
            }

            if (frame.Measurements.TryGetValue(InputMeasurementKeys[1], out IMeasurement voltageMeasurement))
            {
                voltage = voltageMeasurement.AdjustedValue;
            }

            // The bounds are exclusive and voltage has only a lower limit; at the defaults,
            // frequency 45.0 fails and 45.01 passes.
            bool frameStatus = !double.IsNaN(frequency) && MinStatusFrequency < frequency && frequency < MaxStatusFrequency &&
                !double.IsNaN(voltage) && MinStatusVoltage < voltage;

            // A status change restarts the countdown; with AntiChatterCount 2 the new status is
            // published on the second frame after the change, or the first if the change is
            // reversed in time.
            if (frameStatus != m_lastFrameStatus)
            {
                m_chatterCountdown = AntiChatterCount;
            }
            else if (m_chatterCountdown > 0)
            {
                m_chatterCountdown -= 1;
            }

            bool chatter = m_chatterCountdown > 0;
            bool publishedStatus = chatter ? m_lastPublishedStatus : frameStatus;
            // Only a held-off bad frame is replaced with the last plausible values, so a brief
            // dropout does not set off the alarm timers.
            double publishedFrequency = !frameStatus && chatter ? m_lastValidFrequency : frequency;
            double publishedVoltage = !frameStatus && chatter ? m_lastValidVoltage : voltage;
            List<IMeasurement> newMeasurements = new List<IMeasurement>(1) { Measurement.Clone(OutputMeasurements[(int)Output.Status], publishedStatus ? 1 : 0, frame.Timestamp) };
            int offset = (int)Output.AlarmStatus;

            // The frequency outputs come right after the status output, and voltage outputs follow
            // the last frequency pair.
            newMeasurements.AddRange(ProcessThresholds(FrequencyThresholds, offset, publishedStatus, publishedFrequency, frame.Timestamp));
            offset += FrequencyThresholds.Count * 2;
            newMeasurements.AddRange(ProcessThresholds(VoltageThresholds, offset, publishedStatus, publishedVoltage, frame.Timestamp));
            OnNewMeasurements(newMeasurements);

            m_lastFrameStatus = frameStatus;
            m_lastPublishedStatus = publishedStatus;

            // Last valid values update only on plausible frames so substitution never falls back
            // on bad data.
            if (frameStatus)
            {
                m_lastValidFrequency = frequency;
                m_lastValidVoltage = voltage;
            }
        }

        /// <summary>
        /// Thresholds are evaluated in order; once one is raised, all later ones are cleared, so at
        /// most one level output per quantity is 1 at any time.
        /// </summary>
        private IEnumerable<IMeasurement> ProcessThresholds(List<Threshold> thresholds, int outputMeasurementOffset, bool status, double value, Ticks timestamp)
        {
            int offset = outputMeasurementOffset;
            bool suppressed = false;

            foreach (Threshold threshold in thresholds)
            {
                bool wasRaised = threshold.IsAlarmRaised;

                // While the status is bad, every threshold is cleared so that invalid data can
                // never raise an alarm.
                if (status && !suppressed)
                {
                    threshold.Update(value, timestamp);
                }
                else
                {
                    threshold.Clear();
                }

                bool isRaised = threshold.IsAlarmRaised;
                suppressed |= isRaised;

                // The first output of each pair carries the current alarm level on every frame.
                yield return Measurement.Clone(OutputMeasurements[offset], isRaised ? 1 : 0, timestamp);
                offset += 1;

                // The second output of each pair is sent only on the frame where the alarm state
                // changes, but the offset still moves forward by two.
                if (isRaised != wasRaised)
                {
                    yield return Measurement.Clone(OutputMeasurements[offset], isRaised ? 1 : 0, timestamp);
                }

                offset += 1;
            }
        }

        private static IEnumerable<Threshold> Parse(string thresholdDefinitions)
        {
            // Keys are sorted as strings, so "t10" comes before "t2"; the key names set the
            // evaluation order and the output positions.
            return thresholdDefinitions
                .ParseKeyValuePairs(';', '=', '{', '}', true)
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => kvp.Value)
                .Select(definition => new Threshold(definition));
        }

        #endregion
    }
}
