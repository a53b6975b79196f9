using System;
using System.Collections.Generic;
using System.IO;
using JBusType;

namespace FW5SDK
{
    /// <summary>
    /// Settings shared by the whole program, set at its start and read by the windows and services.
    /// </summary>
    public static class AppConfig
    {
        private static Dictionary<string, JsonValue> m_values = new Dictionary<string, JsonValue>();

        public static bool exists(string a_key)
        {
            lock (m_values)
                return m_values.ContainsKey(a_key);
        }

        /// <summary>
        /// A missing key gives a JSON null, which reads as "" when cast to string.
        /// </summary>
        public static JsonValue get(string a_key)
        {
            lock (m_values)
            {
                JsonValue l_value;
                return m_values.TryGetValue(a_key, out l_value) ? l_value : new JsonValue(json_t.Null);
            }
        }

        public static void set(string a_key, JsonValue a_value)
        {
            lock (m_values)
                m_values[a_key] = a_value;
        }

        /// <summary>
        /// The JSON object of appmode.json beside the program; an empty object when there is none.
        /// </summary>
        public static JsonValue loadAppMode()
        {
            string l_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appmode.json");
            if (!File.Exists(l_path))
                return new JsonValue(json_t.Object);
            return JsonValue.parse(File.ReadAllText(l_path));
        }
    }
}
