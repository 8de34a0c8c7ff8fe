/*
 * Raises delayed alarms when two kinds of value stay above a configured maximum for a configured
 * time: the absolute phase-angle difference between a reference angle and a PMU angle, and the
 * largest oscillation energy in each of four bands. Initialize resolves the input keys by
 * DataTable filters over the active measurements table. It then creates one Threshold for each
 * alarm whose inputs were found, and a missing quality status input is an error. Incoming energy
 * values are copied onto the later frame timestamps of their second, so that those frames also see
 * the value. For each published frame, PublishFrame feeds every Threshold, gated by the quality
 * status value. It emits a status output each frame, an event output on each change, and a summary
 * of the energy alarms.
 */
using GSF;
using GSF.Configuration;
using GSF.Data;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using GSF.Units;
using Measurement = GSF.TimeSeries.Measurement;

namespace EvdaLia
{
    /// <summary>
    /// Represents an action adapter that applies alarm thresholds
    /// to voltage angle difference and oscillation energy results.
    /// </summary>
    [Description("RENLAVIO Calculation Alarms: Applies alarm/warnings to voltage angle difference and oscillation energy results.")]
    public partial class CalculationAlarmAdapter : ActionAdapterBase
    {

        #region [ Members ]

        #region [ Constants ]

        /// <summary>
        /// Table in the DataSource that the filters below are evaluated against; also passed as the
        /// default table name when input keys are built from filters.
        /// </summary>
        public const string DefaultActiveMeasurementsTableName = "ActiveMeasurements";
        public const string DefaultQualityStatusFilter = "PointTag LIKE 'QUALITY-STATUS:%'";
        public const string DefaultReferenceAngleFilter = "PointTag = 'REFANGLE'";
        /// <summary>
        /// Excludes the reference angle row, so the reference isn't also picked as the PMU angle.
        /// </summary>
        public const string DefaultPMUAngleFilter = "SignalType = 'VPHA' AND Phase = '+' AND PointTag <> 'REFANGLE'";
        /// <summary>
        /// GetEnergyFilter replaces {BandNum} with the band number 1 to 4, so band 2 matches tags
        /// ending in -BAND2ENERGY.
        /// </summary>
        public const string DefaultEnergyFilterFormat = "PointTag LIKE 'MAS!OSCILLATIONDETECTION%' AND PointTag LIKE '%-BAND{BandNum}ENERGY'";

        /// <summary>
        /// Degrees; compared against the absolute angle difference after it is wrapped into a range
        /// starting at -180 degrees, so the compared value is at most 180.
        /// </summary>
        public const double DefaultMaxAngleDifference = 45.0D;
        public const double DefaultMaxEnergy = 140.0D;

        /// <summary>
        /// Seconds; Threshold converts it with TimeSpan.FromSeconds.
        /// </summary>
        public const double DefaultAlarmDelay = 30.0D;

        #endregion

        /// <summary>
        /// Indices into OutputMeasurements. Slot 0 is the energy summary, and AlarmStatus and
        /// AlarmEvent are the angle alarm's pair at 1 and 2. Each band's pair follows
        /// OutputsPerAlarm slots later, so band 1 uses 3 and 4 and band 4 uses 9 and 10.
        /// </summary>
        private enum Output
        {
            OscillationAlertSummary,
            AlarmStatus,
            AlarmEvent
        }

        private partial class Threshold
        {
            /// <summary>
            /// Delay is given in seconds; 30 becomes a 30-second TimeSpan.
            /// </summary>
            public Threshold(double max, double delay)
            {
                Max = max;
                Delay = TimeSpan.FromSeconds(delay);
            }

            public double Max { get; }
            public TimeSpan Delay { get; }

            /// <summary>
            /// Timestamp of the first value in the current run above Max, or null when no such run
            /// is active.
            /// </summary>
            public Ticks? Trigger { get; private set; }
            public Ticks LastUpdate { get; private set; }
            /// <summary>
            /// Raised once the run has lasted Delay: with Delay 30 s and a run triggered at
            /// 12:00:00, the first update stamped 12:00:30 or later raises it.
            /// </summary>
            public bool IsAlarmRaised => Trigger != null && (TimeSinceTrigger >= Delay);

            /// <summary>
            /// Only meaningful while Trigger is set; the 0 fallback just keeps the expression
            /// non-nullable.
            /// </summary>
            private TimeSpan TimeSinceTrigger => LastUpdate - (Trigger ?? 0);

            /// <summary>
            /// Drops the trigger without touching LastUpdate, so the alarm reads as not raised at
            /// once and a new run must start over.
            /// </summary>
            public void Clear()
            {
                Trigger = null;
            }

            /// <summary>
            /// Records the update time, and keeps the first time of a run of values above Max as
            /// Trigger. Any other value, NaN included, clears it.
            /// </summary>
            public void Update(double value, Ticks timestamp)
            {
                LastUpdate = timestamp;
                // ?: binds looser than ??, so a value above Max keeps an existing Trigger and only
                // sets it to timestamp when none is active.
                Trigger = value > Max ? Trigger ?? timestamp : null;
            }

            public override string ToString()
            {
                // Prints a zero tick in place of Trigger when no run is active.
                return (
                    $"Max={Max}; Delay={Delay}; " +
                    $"Trigger={Trigger ?? 0:yyyy-MM-dd HH:mm:ss.fffffff}; " +
                    $"LastUpdate={LastUpdate:yyyy-MM-dd HH:mm:ss.fffffff}"
                );
            }
        }

        // Properties

        /// <summary>
        /// Gets or sets the name of the table to search using measurement filters.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultActiveMeasurementsTableName)]
        [Description("Defines the name of the table to search using measurement filters.")]
        public string ActiveMeasurementsTableName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the filter used to find the metadata for the quality status measurement.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultQualityStatusFilter)]
        [Description("Defines the filter used to find the metadata for the quality status measurement.")]
        public string QualityStatusFilter { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the filter used to find the metadata for the reference angle measurement.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultReferenceAngleFilter)]
        [Description("Defines the filter used to find the metadata for the PMU angle measurement.")]
        public string ReferenceAngleFilter { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the filter used to find the metadata for the PMU angle measurement.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultPMUAngleFilter)]
        [Description("Defines the filter used to find the metadata for the PMU angle measurement.")]
        public string PMUAngleFilter { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the format string for the filter used to find the metadata for the energy measurements.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultEnergyFilterFormat)]
        [Description("Defines the format string for the filter used to find the metadata for the energy measurements.")]
        public string EnergyFilterFormat { get; set; } = string.Empty;

        /// <summary>
        /// Resolved in Initialize from the filters; MeasurementKey.Undefined means no row matched.
        /// </summary>
        private MeasurementKey QualityStatusKey { get; set; } = MeasurementKey.Undefined;
        private MeasurementKey ReferenceAngleKey { get; set; } = MeasurementKey.Undefined;
        private MeasurementKey PMUAngleKey { get; set; } = MeasurementKey.Undefined;
        /// <summary>
        /// Holds every key matching the band's filter; the band alarm uses the largest value among
        /// them.
        /// </summary>
        private MeasurementKey[] Band1EnergyKeys { get; set; } = Array.Empty<MeasurementKey>();
        private MeasurementKey[] Band2EnergyKeys { get; set; } = Array.Empty<MeasurementKey>();
        private MeasurementKey[] Band3EnergyKeys { get; set; } = Array.Empty<MeasurementKey>();
        private MeasurementKey[] Band4EnergyKeys { get; set; } = Array.Empty<MeasurementKey>();

        /// <summary>
        /// Gets or sets the maximum reasonable difference in phase angle compared to the reference angle.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMaxAngleDifference)]
        [Description("Defines the maximum reasonable difference in phase angle compared to the reference angle.")]
        public double MaxAngleDifference { get; set; }

        /// <summary>
        /// Gets or sets the amount of time, in seconds, that the angle difference
        /// must exceed the threshold before the alarm is raised.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultAlarmDelay)]
        [Description("Defines the amount of time, in seconds, that the angle difference must exceed the threshold before the alarm is raised.")]
        public double AngleAlarmDelay { get; set; }

        /// <summary>
        /// Gets or sets the maximum reasonable energy level for band 1.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMaxEnergy)]
        [Description("Defines the maximum reasonable energy level for band 1.")]
        public double MaxBand1Energy { get; set; }

        /// <summary>
        /// Gets or sets the amount of time, in seconds, that the band 1 energy
        /// must exceed the threshold before the alarm is raised.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultAlarmDelay)]
        [Description("Defines the amount of time, in seconds, that the angle difference must exceed the threshold before the alarm is raised.")]
        public double Band1AlarmDelay { get; set; }

        /// <summary>
        /// Gets or sets the maximum reasonable energy level for band 2.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMaxEnergy)]
        [Description("Defines the maximum reasonable energy level for band 2.")]
        public double MaxBand2Energy { get; set; }

        /// <summary>
        /// Gets or sets the amount of time, in seconds, that the band 2 energy
        /// must exceed the threshold before the alarm is raised.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultAlarmDelay)]
        [Description("Defines the amount of time, in seconds, that the angle difference must exceed the threshold before the alarm is raised.")]
        public double Band2AlarmDelay { get; set; }

        /// <summary>
        /// Gets or sets the maximum reasonable energy level for band 3.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMaxEnergy)]
        [Description("Defines the maximum reasonable energy level for band 3.")]
        public double MaxBand3Energy { get; set; }

        /// <summary>
        /// Gets or sets the amount of time, in seconds, that the band 3 energy
        /// must exceed the threshold before the alarm is raised.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultAlarmDelay)]
        [Description("Defines the amount of time, in seconds, that the angle difference must exceed the threshold before the alarm is raised.")]
        public double Band3AlarmDelay { get; set; }

        /// <summary>
        /// Gets or sets the maximum reasonable energy level for band 4.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultMaxEnergy)]
        [Description("Defines the maximum reasonable energy level for band 4.")]
        public double MaxBand4Energy { get; set; }

        /// <summary>
        /// Gets or sets the amount of time, in seconds, that the band 4 energy
        /// must exceed the threshold before the alarm is raised.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(DefaultAlarmDelay)]
        [Description("Defines the amount of time, in seconds, that the angle difference must exceed the threshold before the alarm is raised.")]
        public double Band4AlarmDelay { get; set; }

        /// <summary>
        /// Gets or sets the data source for this <see cref="CalculationAlarmAdapter"/>.
        /// </summary>
        public override DataSet DataSource
        {
            get => base.DataSource;
            set
            {
                base.DataSource = value;
                // Discards an already-built input table, so the next read filters the new tables.
                UpdateInputMeasurementTable();
            }
        }

        /// <summary>
        /// Returns false to indicate that this <see cref="CalculationAlarmAdapter"/>
        /// does not support processing at any time other than real time.
        /// </summary>
        public override bool SupportsTemporalProcessing => false;

        /// <summary>
        /// Gets the status of this <see cref="CalculationAlarmAdapter"/>.
        /// </summary>
        public override string Status
        {
            get
            {
                // A disabled alarm's threshold is null and prints as an empty value.
                StringBuilder status = new StringBuilder(base.Status);

                status.AppendLine();
                status.AppendLine($"    Angle Diff Threshold: {AngleDiffThreshold}");
                status.AppendLine($" Band 1 Energy Threshold: {Band1EnergyThreshold}");
                status.AppendLine($" Band 2 Energy Threshold: {Band2EnergyThreshold}");
                status.AppendLine($" Band 3 Energy Threshold: {Band3EnergyThreshold}");
                status.AppendLine($" Band 4 Energy Threshold: {Band4EnergyThreshold}");

                return status.ToString();
            }
        }

        /// <summary>
        /// Each Threshold stays null until Initialize finds its inputs; null means that alarm is
        /// off and its output slots are never written.
        /// </summary>
        private Threshold AngleDiffThreshold { get; set; }
        private Threshold Band1EnergyThreshold { get; set; }
        private Threshold Band2EnergyThreshold { get; set; }
        private Threshold Band3EnergyThreshold { get; set; }
        private Threshold Band4EnergyThreshold { get; set; }

        /// <summary>
        /// Gates the summary output at slot 0.
        /// </summary>
        private bool IsEnergyThresholdDefined => 
            Band1EnergyThreshold != null ||
            Band2EnergyThreshold != null ||
            Band3EnergyThreshold != null ||
            Band4EnergyThreshold != null;

        /// <summary>
        /// One angle alarm plus four energy bands; with two outputs each plus the summary,
        /// OutputCount is 1 + 2 × 5 = 11.
        /// </summary>
        private int AlarmCount => 1 + 4;
        private int OutputsPerAlarm => 2;
        private int OutputCount => 1 + OutputsPerAlarm * AlarmCount;


        /// <summary>
        /// Input rows of the active measurements table, built on first read;
        /// UpdateInputMeasurementTable replaces it so that a later read rebuilds it from the
        /// current keys and data.
        /// </summary>
        private Lazy<DataTable> LazyInputMeasurementTable { get; set; }

        private DataTable InputMeasurementTable => LazyInputMeasurementTable.Value;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Creates a new instance of the <see cref="CalculationAlarmAdapter"/> class.
        /// </summary>
        public CalculationAlarmAdapter()
        {
            LazyInputMeasurementTable = new Lazy<DataTable>(FilterActiveMeasurements);
            // Resets the cached input table whenever the input keys change, because
            // FilterActiveMeasurements selects its rows by those keys.
            InputMeasurementKeysUpdated += (_, __) => UpdateInputMeasurementTable();
        }

        #endregion

        #region [ Methods ]

        public override void Initialize()
        {
            // The connection string fills the filter and threshold properties that every later
            // step reads.
            new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(ConnectionString, this);
            base.Initialize();

            // All 11 slots are required even when some alarms end up disabled, because outputs are
            // addressed by fixed index.
            if (OutputMeasurements.Length < OutputCount)
                throw new ArgumentException("Too few output measurements defined");

            // With no inputs configured, the inputs become the union of all filters; the
            // keys-updated handler then drops any cached input table.
            if ((InputMeasurementKeys == null) || (InputMeasurementKeys.Length == 0))
                InputMeasurementKeys = BuildInputsFromFilters();

            // These lookups read InputMeasurementTable, which is built from the final
            // InputMeasurementKeys, so the keys must be settled first.
            QualityStatusKey = QueryInputMeasurementKey(QualityStatusFilter);
            ReferenceAngleKey = QueryInputMeasurementKey(ReferenceAngleFilter);
            PMUAngleKey = QueryInputMeasurementKey(PMUAngleFilter);
            Band1EnergyKeys = QueryInputMeasurementKeys(GetEnergyFilter(1));
            Band2EnergyKeys = QueryInputMeasurementKeys(GetEnergyFilter(2));
            Band3EnergyKeys = QueryInputMeasurementKeys(GetEnergyFilter(3));
            Band4EnergyKeys = QueryInputMeasurementKeys(GetEnergyFilter(4));

            // Quality status gates every threshold in PublishFrame, so it is the one input that
            // must exist.
            if (QualityStatusKey == MeasurementKey.Undefined)
                throw new ArgumentException("Quality status key must be defined");

            // The angle alarm needs both angles; otherwise its threshold stays null and slots 1
            // and 2 are never published.
            if (ReferenceAngleKey != MeasurementKey.Undefined && PMUAngleKey != MeasurementKey.Undefined)
                AngleDiffThreshold = new Threshold(MaxAngleDifference, AngleAlarmDelay);

            // Each band alarm is enabled only when its filter matched at least one input.
            if (Band1EnergyKeys.Any())
                Band1EnergyThreshold = new Threshold(MaxBand1Energy, Band1AlarmDelay);
            if (Band2EnergyKeys.Any())
                Band2EnergyThreshold = new Threshold(MaxBand2Energy, Band2AlarmDelay);
            if (Band3EnergyKeys.Any())
                Band3EnergyThreshold = new Threshold(MaxBand3Energy, Band3AlarmDelay);
            if (Band4EnergyKeys.Any())
                Band4EnergyThreshold = new Threshold(MaxBand4Energy, Band4AlarmDelay);
        }

        /// <summary>
        /// Spreads energy values over the frames of their second by copying each energy measurement
        /// at every subsecond offset after the first. At 30 frames per second, a value stamped
        /// 12:00:00.000 gets 29 copies at 1/30 s steps, so frames up to about 12:00:00.967 hold it.
        /// Other measurements pass through unchanged.
        /// </summary>
        public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
        {
            IEnumerable<IMeasurement> inferredMeasurements;

            // Built on each call from all band key arrays, so the filter below is a set lookup.
            HashSet<MeasurementKey> energyKeys =
                new HashSet<MeasurementKey>(
                    Band1EnergyKeys
                    .Concat(Band2EnergyKeys)
                    .Concat(Band3EnergyKeys)
                    .Concat(Band4EnergyKeys)
                );

            // Deferred query; it runs only when the second base call below enumerates it.
            inferredMeasurements = measurements
                .Where(measurement => energyKeys.Contains(measurement.Key))
                .SelectMany(measurement => Ticks.SubsecondDistribution(FramesPerSecond)
                    .Skip(1)
                    .Select(subsecond => measurement.Timestamp + subsecond)
                    .Select(timestamp => Measurement.Clone(measurement, timestamp)));

            // Originals are queued first, then the copies.
            base.QueueMeasurementsForProcessing(measurements);
            base.QueueMeasurementsForProcessing(inferredMeasurements);
        }

        /// <summary>
        /// Each alarm writes its pair of outputs starting at offset. Offset advances by
        /// OutputsPerAlarm even for a disabled alarm, so every alarm keeps its fixed slots.
        /// </summary>
        protected override void PublishFrame(IFrame frame, int index)
        {
            List<IMeasurement> measurements = new List<IMeasurement>(OutputCount);
            int offset = (int)Output.AlarmStatus;

            // A missing quality status reads as NaN, which is not equal to zero, so it counts as
            // true just like any nonzero value.
            bool status =
                (GetMeasurementValue(frame, QualityStatusKey) != 0.0D);

            if (AngleDiffThreshold != null)
            {
                Angle referenceAngle = Angle.FromDegrees(GetMeasurementValue(frame, ReferenceAngleKey));
                Angle pmuAngle = Angle.FromDegrees(GetMeasurementValue(frame, PMUAngleKey));

                // Wrapping takes the shorter way round: reference 170 and PMU -170 give 340, which
                // wraps to -20, so value is 20. A missing angle gives NaN, which clears the
                // trigger.
                Angle diff = referenceAngle - pmuAngle;
                Angle normalizedDiff = diff.ToRange(Angle.FromDegrees(-180.0), true);
                double value = Math.Abs(normalizedDiff.ToDegrees());

                // ProcessThresholds is an iterator, so its Update or Clear happens while AddRange
                // enumerates it, before later steps read IsAlarmRaised.
                measurements.AddRange(ProcessThresholds(AngleDiffThreshold, offset, status, value, frame.Timestamp));
            }

            offset += OutputsPerAlarm;

            if (Band1EnergyThreshold != null)
            {
                // Enumerable.Max skips NaN unless every value is NaN, so one missing key doesn't
                // hide the others. The empty default never applies, because this threshold only
                // exists when keys were found.
                double value = Band1EnergyKeys
                    .Select(key => GetMeasurementValue(frame, key))
                    .DefaultIfEmpty(double.NaN)
                    .Max();

                measurements.AddRange(ProcessThresholds(Band1EnergyThreshold, offset, status, value, frame.Timestamp));
            }

            offset += OutputsPerAlarm;

            if (Band2EnergyThreshold != null)
            {
                double value = Band2EnergyKeys
                    .Select(key => GetMeasurementValue(frame, key))
                    .DefaultIfEmpty(double.NaN)
                    .Max();

                measurements.AddRange(ProcessThresholds(Band2EnergyThreshold, offset, status, value, frame.Timestamp));
            }

            offset += OutputsPerAlarm;

            if (Band3EnergyThreshold != null)
            {
                double value = Band3EnergyKeys
                    .Select(key => GetMeasurementValue(frame, key))
                    .DefaultIfEmpty(double.NaN)
                    .Max();

                measurements.AddRange(ProcessThresholds(Band3EnergyThreshold, offset, status, value, frame.Timestamp));
            }

            offset += OutputsPerAlarm;

            if (Band4EnergyThreshold != null)
            {
                double value = Band4EnergyKeys
                    .Select(key => GetMeasurementValue(frame, key))
                    .DefaultIfEmpty(double.NaN)
                    .Max();

                measurements.AddRange(ProcessThresholds(Band4EnergyThreshold, offset, status, value, frame.Timestamp));
            }

            offset += OutputsPerAlarm;

            // Runs after all band thresholds were updated above, so the summary reflects this
            // frame: 1 if any band alarm is raised, else 0.
            if (IsEnergyThresholdDefined)
            {
                bool alarmRaised =
                    (Band1EnergyThreshold?.IsAlarmRaised ?? false) ||
                    (Band2EnergyThreshold?.IsAlarmRaised ?? false) ||
                    (Band3EnergyThreshold?.IsAlarmRaised ?? false) ||
                    (Band4EnergyThreshold?.IsAlarmRaised ?? false);

                double value = alarmRaised ? 1.0D : 0.0D;
                IMeasurement measurement = OutputMeasurements[(int)Output.OscillationAlertSummary];

                measurements.Add(Measurement.Clone(measurement, value, frame.Timestamp));
            }

            OnNewMeasurements(measurements);
        }

        /// <summary>
        /// Updates the threshold with the value when status is true, or clears it otherwise. It
        /// then yields the alarm state as 1 or 0 at the status slot. Only when the state changed in
        /// this call does it also yield the same value at the next slot as an event. None of this
        /// runs until the result is enumerated.
        /// </summary>
        private IEnumerable<IMeasurement> ProcessThresholds(Threshold threshold, int outputMeasurementIndex, bool status, double value, Ticks timestamp)
        {
            int offset = outputMeasurementIndex;
            // Captured before the update, so a transition can be detected.
            bool wasRaised = threshold.IsAlarmRaised;

            if (status)
                threshold.Update(value, timestamp);
            else
                threshold.Clear();

            bool isRaised = threshold.IsAlarmRaised;

            yield return Measurement.Clone(OutputMeasurements[offset], isRaised ? 1.0D : 0.0D, timestamp);
            offset++;

            if (isRaised != wasRaised)
                yield return Measurement.Clone(OutputMeasurements[offset], isRaised ? 1.0D : 0.0D, timestamp);
        }

        private double GetMeasurementValue(IFrame frame, MeasurementKey key)
        {
            // NaN marks a measurement absent from the frame; NaN is never above Max, so it ends
            // any trigger run.
            return frame.Measurements.TryGetValue(key, out IMeasurement measurement) ? measurement.AdjustedValue : double.NaN;
        }

        private MeasurementKey[] BuildInputsFromFilters()
        {
            string[] filters = new[]
            {
                QualityStatusFilter,
                ReferenceAngleFilter,
                PMUAngleFilter,
                GetEnergyFilter(1),
                GetEnergyFilter(2),
                GetEnergyFilter(3),
                GetEnergyFilter(4)
            };

            // Filters A and B become (A) OR (B); the parentheses keep each filter's own AND/OR
            // grouping intact.
            string filter = string.Join(" OR ", filters.Select(f => $"({f})"));
            return ParseInputMeasurementKeys(DataSource, false, $"FILTER {ActiveMeasurementsTableName} WHERE {filter}", DefaultActiveMeasurementsTableName);
        }

        private MeasurementKey[] QueryInputMeasurementKeys(string filter)
        {
            // Rows come from the input table only, so a filter can match only measurements that
            // are already inputs.
            return InputMeasurementTable
                .Select(filter)
                .Select(row => row.ConvertField<Guid>("SignalID"))
                .Select(MeasurementKey.LookUpBySignalID)
                .ToArray();
        }

        private MeasurementKey QueryInputMeasurementKey(string filter)
        {
            // Returns MeasurementKey.Undefined when no row matches; with several matches, the
            // first selected row is used.
            return InputMeasurementTable
                .Select(filter)
                .Select(row => row.ConvertField<Guid>("SignalID"))
                .Select(MeasurementKey.LookUpBySignalID)
                .DefaultIfEmpty(MeasurementKey.Undefined)
                .First();
        }

        private void UpdateInputMeasurementTable()
        {
            // A table that was never built needs no replacing, since the existing Lazy reads the
            // current state when first used.
            if (LazyInputMeasurementTable.IsValueCreated)
                LazyInputMeasurementTable = new Lazy<DataTable>(FilterActiveMeasurements);
        }

        private DataTable FilterActiveMeasurements()
        {
            DataTable activeMeasurements = DataSource.Tables[ActiveMeasurementsTableName];
            // Keeps active measurement rows whose SignalID, compared as a string, is in the quoted
            // list, for example IN ('id1','id2'). CopyToDataTable throws when no row matches.
            string selectedSignalIDs = string.Join(",", InputMeasurementKeys.Select(key => $"'{key.SignalID}'"));
            DataTable inputMeasurements = activeMeasurements.Select($"CONVERT(SignalID, System.String) IN ({selectedSignalIDs})").CopyToDataTable();
            inputMeasurements.TableName = "InputMeasurements";
            return inputMeasurements;
        }

        private string GetEnergyFilter(int band)
        {
            // For band 3, {BandNum} in EnergyFilterFormat becomes 3.
            return EnergyFilterFormat.Interpolate(new { BandNum = band });
        }

        #endregion
    }
}
