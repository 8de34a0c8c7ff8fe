// Stand-in for the GSF library: only the GSF.TimeSeries.Adapters members that the EvdaLia adapters call.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GSF.Data;

namespace GSF.TimeSeries.Adapters
{
    /// <summary>
    /// Marks a property that is read from the adapter's connection string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConnectionStringParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// The part that action and filter adapters share: metadata, connection string, inputs and outputs.
    /// </summary>
    public abstract class AdapterBase
    {
        #region [ Members ]

        private MeasurementKey[] m_inputMeasurementKeys = Array.Empty<MeasurementKey>();
        private long m_processedMeasurements;

        public event EventHandler InputMeasurementKeysUpdated;

        #endregion

        #region [ Properties ]

        public virtual DataSet DataSource { get; set; }

        public string ConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// Gets the key-value pairs of the connection string, filled by <see cref="Initialize"/>.
        /// </summary>
        public Dictionary<string, string> Settings { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public MeasurementKey[] InputMeasurementKeys
        {
            get => m_inputMeasurementKeys;
            set
            {
                m_inputMeasurementKeys = value;
                InputMeasurementKeysUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        public IMeasurement[] OutputMeasurements { get; set; } = Array.Empty<IMeasurement>();

        public abstract bool SupportsTemporalProcessing { get; }

        public long ProcessedMeasurements => Interlocked.Read(ref m_processedMeasurements);

        public virtual string Status
        {
            get
            {
                StringBuilder status = new StringBuilder();

                status.AppendLine($"          Adapter type: {GetType().FullName}");
                status.AppendLine($"    Input measurements: {InputMeasurementKeys.Length}");
                status.AppendLine($"   Output measurements: {OutputMeasurements.Length}");
                status.AppendLine($"Processed measurements: {ProcessedMeasurements}");

                return status.ToString();
            }
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Fills <see cref="Settings"/>, and the inputs and outputs where the settings
        /// inputMeasurementKeys and outputMeasurements name them.
        /// </summary>
        public virtual void Initialize()
        {
            Settings = ConnectionString.ParseKeyValuePairs();

            if (Settings.TryGetValue("inputMeasurementKeys", out string setting))
                InputMeasurementKeys = ParseInputMeasurementKeys(DataSource, true, setting);

            if (Settings.TryGetValue("outputMeasurements", out setting))
                OutputMeasurements = ParseInputMeasurementKeys(DataSource, true, setting).Select(key => new Measurement { Key = key }).ToArray<IMeasurement>();
        }

        public bool IsInputMeasurement(MeasurementKey key) => Array.IndexOf(InputMeasurementKeys, key) >= 0;

        protected void IncrementProcessedMeasurements(long count) => Interlocked.Add(ref m_processedMeasurements, count);

        /// <summary>
        /// Parses "FILTER table WHERE expression [ORDER BY columns]", or a ';'-separated list of signal IDs and point tags.
        /// </summary>
        /// <param name="dataSource">The metadata to search.</param>
        /// <param name="reserved">Passed by callers; this stand-in does not use it.</param>
        /// <param name="value">The filter or list.</param>
        /// <param name="measurementTable">The table searched for point tags, and for a filter whose table is not found.</param>
        public static MeasurementKey[] ParseInputMeasurementKeys(DataSet dataSource, bool reserved, string value, string measurementTable = "ActiveMeasurements")
        {
            Match filter = Regex.Match(value.Trim(), @"^FILTER\s+(\w+)\s+WHERE\s+(.+?)(?:\s+ORDER\s+BY\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (filter.Success)
            {
                DataTable table = dataSource.Tables[filter.Groups[1].Value] ?? dataSource.Tables[measurementTable];

                return table
                    .Select(filter.Groups[2].Value, filter.Groups[3].Value)
                    .Select(row => MeasurementKey.LookUpBySignalID(row.ConvertField<Guid>("SignalID")))
                    .ToArray();
            }

            return value
                .Split(';')
                .Select(entry => entry.Trim())
                .Where(entry => entry.Length > 0)
                .Select(entry => Guid.TryParse(entry, out Guid signalID) ? signalID : dataSource.Tables[measurementTable]
                    .AsEnumerable()
                    .First(row => row.ConvertField<string>("PointTag") == entry)
                    .ConvertField<Guid>("SignalID"))
                .Select(MeasurementKey.LookUpBySignalID)
                .ToArray();
        }

        #endregion
    }

    /// <summary>
    /// Sorts measurements into frames of one timestamp and publishes each frame once its lag time has passed.
    /// </summary>
    public abstract class ActionAdapterBase : AdapterBase
    {
        #region [ Members ]

        private readonly SortedDictionary<long, Frame> m_frames = new SortedDictionary<long, Frame>();
        private long m_lastPublishedTimestamp = long.MinValue;
        private long m_newestTimestamp;

        public event EventHandler<ICollection<IMeasurement>> NewMeasurements;

        #endregion

        #region [ Properties ]

        public int FramesPerSecond { get; set; } = 30;

        /// <summary>
        /// Gets or sets how many seconds a frame waits for late measurements.
        /// </summary>
        public double LagTime { get; set; } = 3.0D;

        #endregion

        #region [ Methods ]

        public override void Initialize()
        {
            base.Initialize();
            FramesPerSecond = Settings.TryGetValue("framesPerSecond", out string setting) ? int.Parse(setting, CultureInfo.InvariantCulture) : 30;
            LagTime = Settings.TryGetValue("lagTime", out setting) ? double.Parse(setting, CultureInfo.InvariantCulture) : 3.0D;
        }

        /// <summary>
        /// Puts each measurement into the frame of its timestamp, rounded to the nearest of <see cref="FramesPerSecond"/>
        /// slots, then publishes the frames that are at least <see cref="LagTime"/> older than the newest timestamp.
        /// </summary>
        public virtual void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
        {
            foreach (IMeasurement measurement in measurements)
            {
                long timestamp = measurement.Timestamp;
                long second = timestamp - timestamp % Ticks.PerSecond;
                long slot = (long)Math.Round((timestamp - second) * FramesPerSecond / (double)Ticks.PerSecond);
                long frameTimestamp = second + slot * Ticks.PerSecond / FramesPerSecond;

                // A frame that was published already takes no more measurements.
                if (frameTimestamp <= m_lastPublishedTimestamp)
                    continue;

                if (!m_frames.TryGetValue(frameTimestamp, out Frame frame))
                    m_frames.Add(frameTimestamp, frame = new Frame(frameTimestamp));

                frame.Measurements.TryAdd(measurement.Key, measurement);
                m_newestTimestamp = Math.Max(m_newestTimestamp, timestamp);
            }

            PublishFrames(m_newestTimestamp - (long)(LagTime * Ticks.PerSecond));
        }

        /// <summary>
        /// Publishes the frames still waiting.
        /// </summary>
        public virtual void Stop()
        {
            PublishFrames(long.MaxValue);
        }

        protected abstract void PublishFrame(IFrame frame, int index);

        protected void OnNewMeasurements(ICollection<IMeasurement> measurements)
        {
            NewMeasurements?.Invoke(this, measurements);
        }

        private void PublishFrames(long latestTimestamp)
        {
            while (m_frames.Count > 0 && m_frames.Keys.First() <= latestTimestamp)
            {
                Frame frame = m_frames.Values.First();

                m_frames.Remove(frame.Timestamp);
                m_lastPublishedTimestamp = frame.Timestamp;
                IncrementProcessedMeasurements(frame.Measurements.Count);
                PublishFrame(frame, (int)Math.Round(frame.Timestamp % Ticks.PerSecond * FramesPerSecond / (double)Ticks.PerSecond));
            }
        }

        #endregion
    }

    /// <summary>
    /// An adapter that filters measurements in place as they arrive.
    /// </summary>
    public abstract class FilterAdapterBase : AdapterBase
    {
        public abstract void HandleNewMeasurements(ICollection<IMeasurement> measurements);

        protected abstract void ProcessMeasurements(IEnumerable<IMeasurement> measurements);

        public virtual string GetShortStatus(int maxLength) => $"{ProcessedMeasurements} processed".CenterText(maxLength);
    }
}
