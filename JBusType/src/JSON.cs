/*
 * Holds one JSON value as a single object plus a json_t tag that records its kind. setValue sorts
 * the input by kind: null becomes Null, another JSON hands over its value and tag, and types found
 * by exact match in the lookup table are kept unchanged. String- or bool-valued dictionaries and
 * other arrays are rebuilt as nested JSON values, one per element. The as* accessors cast the
 * stored object back, so callers should check getType first, because a cast to the wrong type
 * throws.
 */
using System;
using System.Collections.Generic;

namespace JBusType
{
    public sealed class JSON
    {
        /// <summary>
        /// Maps runtime types to json_t values stored as int; the lookup in setValue uses
        /// GetType(), so only an exact type match hits this table, and other types fall through to
        /// the later is-checks.
        /// </summary>
        readonly Dictionary<Type, int> m_typeKinds;

        object m_value;
        json_t m_type;

        public JSON()
        {
            m_typeKinds = new Dictionary<Type, int>
            {
                { typeof(List<JSON>), (int)json_t.Array },
                { typeof(IList<JSON>), (int)json_t.Array },
                { typeof(Dictionary<string, JSON>), (int)json_t.Object },
                { typeof(IDictionary<string, JSON>), (int)json_t.Object },
                { typeof(JSON), (int)json_t.Object },
                { typeof(string), (int)json_t.String },
                { typeof(bool), (int)json_t.Boolean },
                { typeof(long), (int)json_t.Number },
                { typeof(ulong), (int)json_t.Number },
                { typeof(int), (int)json_t.Number },
                { typeof(uint), (int)json_t.Number },
                { typeof(double), (int)json_t.NumberFloat },
                { typeof(byte[]), (int)json_t.Binary },
                { typeof(byte), (int)json_t.Number }
            };

            // m_value is left at its default null, matching the Null tag.
            m_type = json_t.Null;
        }

        public JSON(object a_val)
        {
            m_typeKinds = new Dictionary<Type, int>
            {
                { typeof(List<JSON>), (int)json_t.Array },
                { typeof(IList<JSON>), (int)json_t.Array },
                { typeof(Dictionary<string, JSON>), (int)json_t.Object },
                { typeof(IDictionary<string, JSON>), (int)json_t.Object },
                { typeof(JSON), (int)json_t.Object },
                { typeof(string), (int)json_t.String },
                { typeof(bool), (int)json_t.Boolean },
                { typeof(long), (int)json_t.Number },
                { typeof(ulong), (int)json_t.Number },
                { typeof(int), (int)json_t.Number },
                { typeof(uint), (int)json_t.Number },
                { typeof(double), (int)json_t.NumberFloat },
                { typeof(byte[]), (int)json_t.Binary },
                { typeof(byte), (int)json_t.Number }
            };

            setValue(a_val);
        }

        public void setValue(object a_val)
        {
            if (a_val == null)
            {
                m_value = null;
                m_type = json_t.Null;
                return;
            }

            int type;

            // Checked before the table lookup, so a JSON argument takes the other value's kind
            // rather than the Object entry listed for typeof(JSON).
            if (a_val is JSON)
            {
                JSON other = a_val as JSON;
                // The reference is shared, not cloned, so a dictionary or list held by both
                // instances shows changes made through either one.
                m_value = other.m_value;
                m_type = other.m_type;
            }
            else if (m_typeKinds.TryGetValue(a_val.GetType(), out type))
            {
                m_value = a_val;
                m_type = (json_t)type;
            }
            else if (a_val is IDictionary<string, JSON>)
            {
                m_value = a_val;
                m_type = json_t.Object;
            }
            else if (a_val is IDictionary<string, string>)
            {
                var dict = new Dictionary<string, JSON>();
                foreach (var kv in (IDictionary<string, string>)a_val)
                {
                    // Each string value becomes a nested String JSON; the bool branch below does
                    // the same with Boolean.
                    dict[kv.Key] = new JSON(kv.Value);
                }
                m_value = dict;
                m_type = json_t.Object;
            }
            else if (a_val is IDictionary<string, bool>)
            {
                var dict = new Dictionary<string, JSON>();
                foreach (var kv in (IDictionary<string, bool>)a_val)
                {
                    dict[kv.Key] = new JSON(kv.Value);
                }
                m_value = dict;
                m_type = json_t.Object;
            }
            else if (a_val is IList<JSON>)
            {
                m_value = a_val;
                m_type = json_t.Array;
            }
            else if (a_val is Array)
            {
                var lst = new List<JSON>();
                for (int i = 0; i < ((Array)a_val).Length; ++i)
                {
                    lst.Add(new JSON(((Array)a_val).GetValue(i)));
                }
                m_value = lst;
                m_type = json_t.Array;
            }
            else
            {
                // Types with no branch, such as float or short, end here.
                throw new Exception("Type is not valid [" + a_val.GetType().ToString() + "]");
            }
        }

        public static implicit operator JSON(string a_val) { return new JSON(a_val); }
        public static implicit operator JSON(List<JSON> a_val) { return new JSON(a_val); }

        public json_t getType() { return m_type; }
        /// <summary>
        /// Returns "" for a null value, but null when the value is a non-string.
        /// </summary>
        public string asString() { return m_value == null ? "" : (m_value as string); }
        /// <summary>
        /// Unboxing needs the exact stored type, so a value stored as int throws
        /// InvalidCastException in asInt64 and asUInt32; asNumber converts instead.
        /// </summary>
        public bool asBool() { return (bool)m_value; }
        public ulong asUInt64() { return (ulong)m_value; }
        public uint asUInt32() { return (uint)m_value; }
        public long asInt64() { return (long)m_value; }
        public int asInt32() { return (int)m_value; }
        /// <summary>
        /// Returns null rather than throwing when the value is not a dictionary of JSON.
        /// </summary>
        public IDictionary<string, JSON> asObject() { return m_value as IDictionary<string, JSON>; }
        public IList<JSON> asArray() { return m_value as IList<JSON>; }
        public double asDouble() { return (double)m_value; }
        /// <summary>
        /// Convert.ToInt64 and Convert.ToDouble accept any stored numeric kind, including byte and
        /// uint. ToInt64 throws OverflowException for a ulong above long.MaxValue.
        /// </summary>
        public long asNumber() { return Convert.ToInt64(m_value); }
        /// <summary>
        /// Accepts any stored numeric kind, so an int 3 returns 3.0.
        /// </summary>
        public double asNumberFloat() { return Convert.ToDouble(m_value); }
        public byte[] asBytes() { return (byte[])m_value; }
    }
}
