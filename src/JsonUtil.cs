using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace CynoVik.Client
{
    // JSON helpers over JavaScriptSerializer: objects come back as Dictionary<string, object>,
    // arrays as object[], and the getters never throw on a missing key or a null object.
    internal static class JsonUtil
    {
        private static JavaScriptSerializer NewSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        public static Dictionary<string, object> Object(string json)
        {
            return AsObject(NewSerializer().DeserializeObject(json ?? ""));
        }

        public static Dictionary<string, object> AsObject(object value)
        {
            return value as Dictionary<string, object>;
        }

        public static object GetValue(Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || key == null || !obj.TryGetValue(key, out value)) return null;
            return value;
        }

        public static string GetString(Dictionary<string, object> obj, string key)
        {
            object value = GetValue(obj, key);
            if (value == null) return "";
            if (value is string) return (string)value;
            if (value is bool) return (bool)value ? "true" : "false";
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        public static string GetString(Dictionary<string, object> obj, string key, string fallback)
        {
            string value = GetString(obj, key);
            return value.Length == 0 ? fallback : value;
        }

        public static bool GetBool(Dictionary<string, object> obj, string key)
        {
            object value = GetValue(obj, key);
            if (value is bool) return (bool)value;
            bool parsed;
            return value is string && bool.TryParse((string)value, out parsed) && parsed;
        }

        public static int GetInt(Dictionary<string, object> obj, string key)
        {
            return ToInt(GetValue(obj, key));
        }

        public static object[] GetArray(Dictionary<string, object> obj, string key)
        {
            object value = GetValue(obj, key);
            object[] array = value as object[];
            if (array != null) return array;
            System.Collections.ArrayList list = value as System.Collections.ArrayList;
            return list != null ? list.ToArray() : new object[0];
        }

        public static Dictionary<string, object> GetObject(Dictionary<string, object> obj, string key)
        {
            return AsObject(GetValue(obj, key));
        }

        public static List<int> IntList(object[] values)
        {
            List<int> result = new List<int>();
            if (values == null) return result;
            foreach (object value in values)
            {
                if (value == null) continue;
                result.Add(ToInt(value));
            }
            return result;
        }

        public static string Stringify(object value)
        {
            return NewSerializer().Serialize(value);
        }

        private static int ToInt(object value)
        {
            if (value == null) return 0;
            try
            {
                if (value is string)
                {
                    decimal parsed;
                    return decimal.TryParse((string)value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? (int)parsed : 0;
                }
                if (value is bool) return (bool)value ? 1 : 0;
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return 0;
            }
            catch (InvalidCastException)
            {
                return 0;
            }
        }
    }
}
