using GSF;
using GSF.Data;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using GSF.Units.EE;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;

namespace EvdaLia
{
    /// <summary>
    /// Represents a filter for removing sentinel values representing missing data.
    /// </summary>
    public class MissingDataFilterAdapter : FilterAdapterBase
    {
        /// <summary>
        /// Determines the mask used to select the relevant bits
        /// for detecting missing data from the frame quality.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(typeof(uint), "4294967295")]
        [Description("Mask to select relevant bits for detecting missing data from the status flags measurement")]
        public uint StatusMask { get; set; }

        /// <summary>
        /// Gets flag that determines if this <see cref="MissingDataFilterAdapter"/> supports temporal processing.
        /// </summary>
        public override bool SupportsTemporalProcessing => false;

        /// <summary>
        /// Builds a wrapper that tags a measurement with the device and signal kind looked up from
        /// its metadata row.
        /// </summary>
        private delegate MeasurementWrapper WrapperFactory(IMeasurement measurement);

        private Dictionary<MeasurementKey, WrapperFactory> FactoryLookup { get; set; } = new Dictionary<MeasurementKey, WrapperFactory>();

        private long m_skippedMeasurements;

        private ulong SkippedMeasurements => (ulong)Interlocked.Read(ref m_skippedMeasurements);

        /// <summary>
        /// Initializes <see cref="MissingDataFilterAdapter"/>.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Resets to all bits every time the adapter initializes, and then applies the setting
            // only if it parses as a uint.
            StatusMask = uint.MaxValue;

            if (Settings.TryGetValue(nameof(StatusMask), out string setting) && uint.TryParse(setting, out uint statusMask))
                StatusMask = statusMask;

            // The lookup covers only this adapter's input measurements; any other measurement
            // later gets a wrapper with no device.
            FactoryLookup = DataSource
                .Tables["ActiveMeasurements"]
                .AsEnumerable()
                .Select(row => new { MeasurementKey = GetMeasurementKey(row), Row = row })
                .Where(activeMeasurement => IsInputMeasurement(activeMeasurement.MeasurementKey))
                .ToDictionary(activeMeasurement => activeMeasurement.MeasurementKey, activeMeasurement => GetWrapperFactory(activeMeasurement.Row));
        }

        /// <summary>
        /// Handles the new measurements as they arrive.
        /// </summary>
        /// <param name="measurements">The new measurements that are being given to the adapter.</param>
        public override void HandleNewMeasurements(ICollection<IMeasurement> measurements)
        {
            // A read-only collection cannot be filtered in place, so it is counted as skipped and
            // left as it is.
            if (measurements.IsReadOnly)
            {
                Interlocked.Add(ref m_skippedMeasurements, measurements.Count);
                return;
            }

            int inputMeasurements = measurements.Count;

            FilterMeasurements(measurements);
            // The count comes from the input size before filtering, not from what remains
            // afterward.
            IncrementProcessedMeasurements(inputMeasurements);
        }

        /// <summary>
        /// Retrieves a short one-line status of this <see cref="FilterAdapterBase"/>.
        /// </summary>
        /// <param name="maxLength">Maximum number of available characters for display.</param>
        /// <returns>A short one-line summary of the current status of this instance.</returns>
        public override string GetShortStatus(int maxLength) => 
            $"{ProcessedMeasurements} processed, {SkippedMeasurements} skipped".CenterText(maxLength);

        /// <summary>
        /// Not supported. Measurements are filtered by <see cref="HandleNewMeasurements"/> instead.
        /// </summary>
        /// <param name="measurements">New measurements to be processed.</param>
        protected override void ProcessMeasurements(IEnumerable<IMeasurement> measurements) =>
            throw new NotSupportedException();

        private void FilterMeasurements(ICollection<IMeasurement> measurements)
        {
            List<IMeasurement> filteredMeasurements = measurements
                .Select(measurement =>
                {
                    if (FactoryLookup.TryGetValue(measurement.Key, out WrapperFactory factory))
                        return factory(measurement);

                    return new MeasurementWrapper(measurement);
                })
                .GroupBy(wrapper => new { wrapper.Device, wrapper.Measurement.Timestamp })
                .Where(grouping => string.IsNullOrEmpty(grouping.Key.Device) || !grouping.All(wrapper =>
                {
                    if (wrapper.Kind == SignalKind.Status)
                        return (((uint)wrapper.Measurement.Value) & StatusMask) != 0U;

                    // NaN or an adjusted value of exactly zero counts as missing data.
                    return double.IsNaN(wrapper.Measurement.Value) || wrapper.Measurement.AdjustedValue == 0.0D;
                }))
                .SelectMany(grouping => grouping)
                .Select(wrapper => wrapper.Measurement)
                .ToList();

            // The filter works in place, so the caller's collection holds only the kept
            // measurements afterward.
            measurements.Clear();
            filteredMeasurements.ForEach(measurements.Add);
        }

        private static MeasurementKey GetMeasurementKey(DataRow row) =>
            MeasurementKey.LookUpBySignalID(row.ConvertField<Guid>("SignalID"));

        private static WrapperFactory GetWrapperFactory(DataRow row)
        {
            string device = row.ConvertField<string>("Device");
            string signalType = row.ConvertField<string>("SignalType");
            // The factory captures device and kind once, which avoids a row lookup for every
            // measurement.
            SignalKind kind = signalType.ParseSignalKind();

            return measurement => new MeasurementWrapper(measurement, device, kind);
        }

        private class MeasurementWrapper
        {
            public MeasurementWrapper(IMeasurement measurement, string device, SignalKind kind)
            {
                Measurement = measurement;
                Device = device;
                Kind = kind;
            }

            /// <summary>
            /// Used when no metadata exists: an empty device places the measurement where it is
            /// always kept.
            /// </summary>
            public MeasurementWrapper(IMeasurement measurement) :
                this(measurement, string.Empty, SignalKind.Unknown)
            {
            }

            public IMeasurement Measurement { get; }
            public string Device { get; }
            public SignalKind Kind { get; }
        }
    }
}
