using GSF;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EvdaLia.Example
{
    /// <summary>
    /// Plays the time-series host's part for one adapter: loads it by type name, hands it the
    /// metadata and connection string, routes the measurements through it and prints its output.
    /// </summary>
    public static class Program
    {
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Usage: METADATA MEASUREMENTS ADAPTER "CONNECTION STRING".
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: METADATA MEASUREMENTS ADAPTER \"CONNECTION STRING\"");
                return 2;
            }

            DataSet metadata = ReadMetadata(File.ReadAllLines(args[0]));
            AdapterBase adapter;

            try
            {
                adapter = CreateAdapter(args[2], metadata, args[3]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Dictionary<Guid, string> tags = metadata.Tables["ActiveMeasurements"].AsEnumerable()
                .ToDictionary(row => row.Field<Guid>("SignalID"), row => row.Field<string>("PointTag"));

            foreach (IMeasurement measurement in Route(adapter, ReadMeasurements(File.ReadAllLines(args[1]), metadata)))
                Console.WriteLine(Format(measurement, tags));

            Console.WriteLine();
            Console.Write(adapter.Status);

            if (adapter is FilterAdapterBase filter)
                Console.WriteLine(filter.GetShortStatus(50));

            return 0;
        }

        /// <summary>
        /// Reads the CSV lines "SignalID,PointTag,SignalType,Phase,Device" into table ActiveMeasurements.
        /// </summary>
        public static DataSet ReadMetadata(IEnumerable<string> lines)
        {
            DataSet metadata = new DataSet();
            DataTable table = metadata.Tables.Add("ActiveMeasurements");

            table.Columns.Add("SignalID", typeof(Guid));

            foreach (string column in new[] { "PointTag", "SignalType", "Phase", "Device" })
                table.Columns.Add(column, typeof(string));

            foreach (string[] fields in ReadRows(lines))
                table.Rows.Add(Guid.Parse(fields[0]), fields[1], fields[2], fields[3], fields[4]);

            return metadata;
        }

        /// <summary>
        /// Reads the CSV lines "Timestamp,PointTag,Value"; a run of rows with one timestamp is one batch.
        /// </summary>
        public static List<List<IMeasurement>> ReadMeasurements(IEnumerable<string> lines, DataSet metadata)
        {
            Dictionary<string, Guid> signalIDs = metadata.Tables["ActiveMeasurements"].AsEnumerable()
                .ToDictionary(row => row.Field<string>("PointTag"), row => row.Field<Guid>("SignalID"));

            List<List<IMeasurement>> batches = new List<List<IMeasurement>>();

            foreach (string[] fields in ReadRows(lines))
            {
                Measurement measurement = new Measurement
                {
                    Timestamp = DateTime.ParseExact(fields[0], TimestampFormat, CultureInfo.InvariantCulture).Ticks,
                    Key = MeasurementKey.LookUpBySignalID(signalIDs[fields[1]]),
                    Value = double.Parse(fields[2], CultureInfo.InvariantCulture)
                };

                if (batches.Count == 0 || batches[batches.Count - 1][0].Timestamp != measurement.Timestamp)
                    batches.Add(new List<IMeasurement>());

                batches[batches.Count - 1].Add(measurement);
            }

            return batches;
        }

        /// <summary>
        /// Creates the adapter of that type name in the EvdaLia assembly, hands it its metadata and
        /// connection string, and initializes it.
        /// </summary>
        public static AdapterBase CreateAdapter(string typeName, DataSet metadata, string connectionString)
        {
            AdapterBase adapter = (AdapterBase)Activator.CreateInstance(typeof(MissingDataFilterAdapter).Assembly.GetType(typeName, true));

            adapter.DataSource = metadata;
            adapter.ConnectionString = connectionString;
            adapter.Initialize();

            return adapter;
        }

        /// <summary>
        /// Routes each batch through the adapter and returns what a filter adapter keeps, or what an
        /// action adapter publishes until it is stopped at the end of the input.
        /// </summary>
        public static List<IMeasurement> Route(AdapterBase adapter, IEnumerable<List<IMeasurement>> batches)
        {
            List<IMeasurement> output = new List<IMeasurement>();

            if (adapter is FilterAdapterBase filter)
            {
                foreach (List<IMeasurement> batch in batches)
                {
                    filter.HandleNewMeasurements(batch);
                    output.AddRange(batch);
                }

                return output;
            }

            ActionAdapterBase action = (ActionAdapterBase)adapter;
            action.NewMeasurements += (sender, measurements) => output.AddRange(measurements);

            foreach (List<IMeasurement> batch in batches)
                action.QueueMeasurementsForProcessing(batch.Where(measurement => action.IsInputMeasurement(measurement.Key)).ToList());

            action.Stop();

            return output;
        }

        /// <summary>
        /// Splits the CSV lines after the header into fields, skipping blank lines.
        /// </summary>
        private static IEnumerable<string[]> ReadRows(IEnumerable<string> lines) =>
            lines.Skip(1).Where(line => line.Trim().Length > 0).Select(line => line.Split(','));

        private static string Format(IMeasurement measurement, Dictionary<Guid, string> tags)
        {
            string tag = tags.TryGetValue(measurement.Key.SignalID, out string pointTag) ? pointTag : measurement.Key.SignalID.ToString();

            return $"{new DateTime(measurement.Timestamp).ToString(TimestampFormat, CultureInfo.InvariantCulture)},{tag},{measurement.Value.ToString(CultureInfo.InvariantCulture)}";
        }
    }
}
