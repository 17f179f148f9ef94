/*
 * Reflection helpers that copy values into configuration objects and flatten device data into
 * string attributes. The ApplyDiffValue overloads match target properties by name, ignoring case,
 * and convert values to the property type. They return the same config instance and swallow
 * errors, even when only part of an update was applied. The device helpers walk each
 * BaseDeviceData property of a DeviceInformation and turn every non-null value into a key built
 * from AttrKeyTemplate.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Reflection;

using Serilog;

using TerminalService.Sdk.Attributes;

using TerminalService.Sdk.Models.Devices;

namespace TerminalService.Sdk.Extensions
{
    public static class ObjectExtension
    {
        /// <summary>
        /// Copies each public property of newConfig onto the config property with the same name,
        /// ignoring case, and the exact same type. A null config matches nothing and comes back
        /// null; a null newConfig throws inside the try, and config is returned unchanged.
        /// </summary>
        public static TConf ApplyDiffValue<TConf>(this TConf config, object newConfig)
        {
            try
            {
                PropertyInfo[] currentProperty = config?.GetType().GetProperties();
                PropertyInfo[] properties = newConfig.GetType().GetProperties();
                foreach (PropertyInfo propertyInfoNew in properties)
                {
                    // Types must be identical, so an int on newConfig never matches an int? on
                    // config.
                    PropertyInfo propertyInfo = currentProperty?.FirstOrDefault(prop =>
                        prop.PropertyType == propertyInfoNew.PropertyType &&
                        prop.Name.ToLower().Equals(propertyInfoNew.Name.ToLower()));
                    if (propertyInfo is null) continue;

                    // For int? this yields int, so a boxed 5 is converted to int and stored into
                    // the int? property.
                    Type type = Nullable.GetUnderlyingType(propertyInfoNew.PropertyType) ??
                                propertyInfoNew.PropertyType;
                    object oValue = propertyInfo?.GetValue(config);
                    object nValue = propertyInfoNew.GetValue(newConfig);
                    // Both sides are boxed objects, so != compares references and is nearly always
                    // true. A null new value is set as it is, since Convert.ChangeType can't turn
                    // null into a value type such as int for int?.
                    if (oValue != nValue)
                    {
                        propertyInfo?.SetValue(config, nValue is null ? null : Convert.ChangeType(nValue, type));
                    }
                }

                return config;
            }
            catch (Exception ex)
            {
                // The failure ends the loop, so properties after the failing one keep their old
                // values.
                Log.Information(ex, "[{Method}] is failed: {ExMessage}", "ApplyDiffValue", ex.Message);
                return config;
            }
        }

        /// <summary>
        /// Applies pairs in list order, so a repeated key ends with its last value; a null list is
        /// caught and config is returned as is.
        /// </summary>
        public static TConf ApplyDiffValue<TConf>(this TConf config, List<KeyValuePair<string, object>> newValues)
        {
            try
            {
                foreach (KeyValuePair<string, object> keyValuePair in newValues)
                {
                    config.ApplyDiffValue(keyValuePair);
                }

                return config;
            }
            catch
            {
                return config;
            }
        }

        /// <summary>
        /// Targets the first property whose GetAttrValueOrName result equals the key ignoring case;
        /// "30" becomes 30 for an int property, while a value that ChangeType rejects, such as null
        /// for int, leaves the property unchanged.
        /// </summary>
        private static TConf ApplyDiffValue<TConf>(this TConf config, KeyValuePair<string, object> newValue)
        {
            try
            {
                PropertyInfo propertyInfo = config?.GetType().GetProperties()
                    .FirstOrDefault(entity => entity.GetAttrValueOrName().ToLower().Equals(newValue.Key.ToLower()));
                if (propertyInfo != null)
                {
                    Type type = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                    propertyInfo.SetValue(config, Convert.ChangeType(newValue.Value, type));
                }

                return config;
            }
            catch
            {
                return config;
            }
        }
        
        /// <summary>
        /// Filled with the GetAttrValueOrName result for the type and then for the property, e.g.
        /// Bios and Version give Win32.Bios.Version.
        /// </summary>
        private static readonly string AttrKeyTemplate = "Win32.{0}.{1}";

        /// <summary>
        /// Properties that are null or not BaseDeviceData are skipped. Add throws on a key already
        /// present, e.g. when two properties hold the same data type and so produce identical keys.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this DeviceInformation obj)
        {
            var attrs = new Dictionary<string, string>();
            obj.GetType().GetProperties().ToList().ForEach(property =>
            {
                object value = property.GetValue(obj);
                if (value == null) return;

                var data = value as BaseDeviceData;
                if (data == null) return;

                foreach (KeyValuePair<string, string> pair in data.ToDictionary())
                {
                    attrs.Add(pair.Key, pair.Value);
                }
            });
            return attrs;
        }

        /// <summary>
        /// Same walk as ToDictionary, but the list keeps duplicate keys instead of throwing.
        /// </summary>
        public static List<KeyValuePair<string, string>> ToKeyValuePairs(this DeviceInformation obj)
        {
            var attrs = new List<KeyValuePair<string, string>>();
            obj.GetType().GetProperties().ToList().ForEach(property =>
            {
                object value = property.GetValue(obj);
                if (value == null) return;

                var data = value as BaseDeviceData;
                if (data == null) return;

                foreach (KeyValuePair<string, string> pair in data.ToDictionary())
                {
                    attrs.Add(pair);
                }
            });
            return attrs;
        }

        /// <summary>
        /// Uses the runtime type, so derived-class properties are included. Null values are
        /// skipped, values become their ToString text, and the indexer lets a repeated key keep the
        /// last value.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this BaseDeviceData data)
        {
            var attrs = new Dictionary<string, string>();
            if (data == null) return attrs;

            Type type = data.GetType();
            type.GetProperties().ToList().ForEach(property =>
            {
                object value = property.GetValue(data);
                if (value == null) return;

                attrs[string.Format(AttrKeyTemplate, type.GetAttrValueOrName(), property.GetAttrValueOrName())] =
                    value.ToString();
            });
            return attrs;
        }
    }
}
