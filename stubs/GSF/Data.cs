// Stand-in for the GSF library: only the GSF.Data members that the EvdaLia adapters call.
using System;
using System.Data;
using System.Globalization;

namespace GSF.Data
{
    public static class DataExtensions
    {
        /// <summary>
        /// Reads a field as <typeparamref name="T"/>; DBNull gives the default of <typeparamref name="T"/>.
        /// </summary>
        public static T ConvertField<T>(this DataRow row, string field)
        {
            object value = row[field];

            if (value is DBNull)
                return default(T);

            if (typeof(T) == typeof(Guid))
                return (T)(object)(value is Guid guid ? guid : Guid.Parse(value.ToString()));

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
