// Stand-in for the GSF library: only the GSF.Configuration members that the EvdaLia adapters call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace GSF.Configuration
{
    /// <summary>
    /// Names the setting that a property is read from, where it differs from the property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingNameAttribute : Attribute
    {
        public SettingNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Fills the properties marked with <typeparamref name="TParameterAttribute"/> from a connection string.
    /// </summary>
    public class ConnectionStringParser<TParameterAttribute> where TParameterAttribute : Attribute
    {
        public void ParseConnectionString(string connectionString, object settingsObject)
        {
            Dictionary<string, string> settings = connectionString.ParseKeyValuePairs();

            foreach (PropertyInfo property in settingsObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<TParameterAttribute>() == null)
                    continue;

                string name = property.GetCustomAttribute<SettingNameAttribute>()?.Name ?? property.Name;
                DefaultValueAttribute defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();

                if (settings.TryGetValue(name, out string setting))
                    property.SetValue(settingsObject, TypeDescriptor.GetConverter(property.PropertyType).ConvertFrom(null, CultureInfo.InvariantCulture, setting));
                else if (defaultValue != null)
                    property.SetValue(settingsObject, Convert.ChangeType(defaultValue.Value, property.PropertyType, CultureInfo.InvariantCulture));
                else
                    throw new ArgumentException($"Required setting \"{name}\" is missing from \"{connectionString}\"");
            }
        }
    }
}
