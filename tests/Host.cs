using EvdaLia.Example;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace EvdaLia.Tests
{
    /// <summary>
    /// Joins an adapter to metadata and measurements through the example host's own code.
    /// </summary>
    internal sealed class Host
    {
        private static readonly DateTime Origin = new DateTime(2026, 1, 1);

        /// <summary>
        /// The eleven outputs OUT0 to OUT10, which every host's metadata holds.
        /// </summary>
        public static readonly string Outputs = $"outputMeasurements={{{string.Join(";", Enumerable.Range(0, 11).Select(i => $"OUT{i}"))}}}";

        /// <param name="rows">Metadata rows as "PointTag,SignalType,Phase,Device".</param>
        public Host(params string[] rows)
        {
            IEnumerable<string> outputs = Enumerable.Range(0, 11).Select(i => $"OUT{i},ALRM,,");
            DataSource = Program.ReadMetadata(new[] { "SignalID,PointTag,SignalType,Phase,Device" }.Concat(rows.Concat(outputs).Select(row => $"{Guid.NewGuid()},{row}")));
        }

        public DataSet DataSource { get; }

        public AdapterBase Start(string adapter, string connectionString) =>
            Program.CreateAdapter($"EvdaLia.{adapter}", DataSource, connectionString);

        /// <param name="frames">Each "milliseconds TAG=value TAG=value ...", a batch of one timestamp.</param>
        public List<List<IMeasurement>> Batches(params string[] frames)
        {
            IEnumerable<string> lines = frames
                .Select(frame => frame.Split(' '))
                .SelectMany(fields => fields.Skip(1).Select(field =>
                    $"{Origin.AddMilliseconds(int.Parse(fields[0])):yyyy-MM-dd HH:mm:ss.fff},{field.Replace('=', ',')}"));

            return Program.ReadMeasurements(new[] { "Timestamp,PointTag,Value" }.Concat(lines), DataSource);
        }

        public List<IMeasurement> Run(AdapterBase adapter, params string[] frames) =>
            Program.Route(adapter, Batches(frames));

        /// <summary>
        /// The measurements of one tag as "milliseconds=value ...".
        /// </summary>
        public string Series(IEnumerable<IMeasurement> measurements, string tag) =>
            string.Join(" ", measurements
                .Where(measurement => Tag(measurement) == tag)
                .Select(measurement => $"{(measurement.Timestamp - Origin.Ticks) / TimeSpan.TicksPerMillisecond}={measurement.Value}"));

        /// <summary>
        /// The sorted tags of the measurements; "?" for one without metadata.
        /// </summary>
        public string Tags(IEnumerable<IMeasurement> measurements) =>
            string.Join(" ", measurements.Select(Tag).OrderBy(tag => tag, StringComparer.Ordinal));

        private string Tag(IMeasurement measurement) =>
            DataSource.Tables[0].AsEnumerable().FirstOrDefault(row => row.Field<Guid>("SignalID") == measurement.Key.SignalID)?.Field<string>("PointTag") ?? "?";
    }
}
