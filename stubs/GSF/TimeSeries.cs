// Stand-in for the GSF library: only the GSF.TimeSeries members that the EvdaLia adapters call.
using System;
using System.Collections.Concurrent;

namespace GSF.TimeSeries
{
    /// <summary>
    /// Identifies a measurement by its signal ID. There is one key per signal ID, so keys compare by reference.
    /// </summary>
    public class MeasurementKey
    {
        private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_keys = new ConcurrentDictionary<Guid, MeasurementKey>();

        private MeasurementKey(Guid signalID)
        {
            SignalID = signalID;
        }

        public static MeasurementKey Undefined { get; } = new MeasurementKey(Guid.Empty);

        public Guid SignalID { get; }

        public static MeasurementKey LookUpBySignalID(Guid signalID) =>
            signalID == Guid.Empty ? Undefined : s_keys.GetOrAdd(signalID, id => new MeasurementKey(id));
    }

    public interface IMeasurement
    {
        MeasurementKey Key { get; }
        double Value { get; }
        double AdjustedValue { get; }
        Ticks Timestamp { get; }
    }

    public class Measurement : IMeasurement
    {
        public MeasurementKey Key { get; set; } = MeasurementKey.Undefined;
        public double Value { get; set; }
        public double AdjustedValue => Value;
        public Ticks Timestamp { get; set; }

        public static Measurement Clone(IMeasurement measurement, Ticks timestamp) =>
            Clone(measurement, measurement.Value, timestamp);

        public static Measurement Clone(IMeasurement measurement, double value, Ticks timestamp) =>
            new Measurement { Key = measurement.Key, Value = value, Timestamp = timestamp };
    }

    /// <summary>
    /// The measurements of one timestamp.
    /// </summary>
    public interface IFrame
    {
        Ticks Timestamp { get; }
        ConcurrentDictionary<MeasurementKey, IMeasurement> Measurements { get; }
    }

    public class Frame : IFrame
    {
        public Frame(Ticks timestamp)
        {
            Timestamp = timestamp;
        }

        public Ticks Timestamp { get; }
        public ConcurrentDictionary<MeasurementKey, IMeasurement> Measurements { get; } = new ConcurrentDictionary<MeasurementKey, IMeasurement>();
    }
}
