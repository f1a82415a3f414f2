/*
 * A JavaScriptSerializer converter that writes each public instance property of an object and
 * skips any whose value is null, so null properties are left out of the JSON; it only writes and
 * cannot read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace WDDiscoveryService.Helpers
{
    public class NullPropertiesConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            // Every type in this converter's own assembly is claimed, so a serializer that
            // registers it applies it to all of them.
            get { return GetType().Assembly.GetTypes(); }
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = property.GetValue(obj, null);
                if (value != null)
                {
                    result.Add(property.Name, value);
                }
            }

            return result;
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // Reading JSON back through this converter always throws.
            throw new NotSupportedException();
        }
    }
}
