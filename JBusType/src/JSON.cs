using System;
using System.Collections.Generic;

namespace JBusType
{
    public sealed class JSON
    {
        /// <summary>
        /// Maps an exact runtime type to its json_t kind. Lookup uses GetType(), so subclasses and
        /// other implementations fall through to the interface checks below.
        /// </summary>
        readonly Dictionary<Type, int> gEYmX3www;

        object cfma9HSfI;
        json_t NwfF1kmqp;

        public JSON()
        {
            gEYmX3www = new Dictionary<Type, int>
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

            NwfF1kmqp = json_t.Null;
        }

        public JSON(object a_val)
        {
            gEYmX3www = new Dictionary<Type, int>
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
                cfma9HSfI = null;
                NwfF1kmqp = json_t.Null;
                return;
            }

            int type;

            // A JSON argument is checked before the map. Its payload and kind are copied, so
            // containers end up shared by reference with the source.
            if (a_val is JSON)
            {
                JSON other = a_val as JSON;
                cfma9HSfI = other.cfma9HSfI;
                NwfF1kmqp = other.NwfF1kmqp;
            }
            else if (gEYmX3www.TryGetValue(a_val.GetType(), out type))
            {
                cfma9HSfI = a_val;
                NwfF1kmqp = (json_t)type;
            }
            else if (a_val is IDictionary<string, JSON>)
            {
                cfma9HSfI = a_val;
                NwfF1kmqp = json_t.Object;

                IDictionary<string, JSON> dct = a_val as IDictionary<string, JSON>;

                dct.Keys.Contains("");
            }
            else if (a_val is IDictionary<string, string>)
            {
                var dict = new Dictionary<string, JSON>();
                foreach (var kv in (IDictionary<string, string>)a_val)
                {
                    dict[kv.Key] = new JSON(kv.Value);
                }
                cfma9HSfI = dict;
                NwfF1kmqp = json_t.Object;

                IDictionary<string, JSON> dct = dict;

                dct.Keys.Contains("");
            }
            else if (a_val is IDictionary<string, bool>)
            {
                var dict = new Dictionary<string, JSON>();
                foreach (var kv in (IDictionary<string, bool>)a_val)
                {
                    dict[kv.Key] = new JSON(kv.Value);
                }
                cfma9HSfI = dict;
                NwfF1kmqp = json_t.Object;

                IDictionary<string, JSON> dct = dict;

                dct.Keys.Contains("");
            }
            else if (a_val is IList<JSON>)
            {
                cfma9HSfI = a_val;
                NwfF1kmqp = json_t.Array;

                IList<JSON> lst = a_val as IList<JSON>;

                _ = lst.Count;
            }
            else if (a_val is Array)
            {
                var lst = new List<JSON>();
                for (int i = 0; i < ((Array)a_val).Length; ++i)
                {
                    lst.Add(new JSON(((Array)a_val).GetValue(i)));
                }
                cfma9HSfI = lst;
                NwfF1kmqp = json_t.Array;

                var rand = lst;
                _ = rand.Count;
            }
            else
            {
                // Types absent from the map and the checks above throw, for example short, float
                // and decimal.
                throw new Exception("Type is not valid [" + a_val.GetType().ToString() + "]");
            }
        }

        public static implicit operator JSON(string a_val) { return new JSON(a_val); }
        public static implicit operator JSON(List<JSON> a_val) { return new JSON(a_val); }

        public json_t getType() { return NwfF1kmqp; }
        /// <summary>
        /// Returns "" only when the payload is null. For a non-string payload it returns null.
        /// </summary>
        public string asString() { return cfma9HSfI == null ? "" : (cfma9HSfI as string); }
        /// <summary>
        /// The typed accessors unbox, so the stored type must match exactly. A boxed int read with
        /// asInt64() throws InvalidCastException.
        /// </summary>
        public bool asBool() { return (bool)cfma9HSfI; }
        public ulong asUInt64() { return (ulong)cfma9HSfI; }
        public uint asUInt32() { return (uint)cfma9HSfI; }
        public long asInt64() { return (long)cfma9HSfI; }
        public int asInt32() { return (int)cfma9HSfI; }
        public IDictionary<string, JSON> asObject() { return cfma9HSfI as IDictionary<string, JSON>; }
        public IList<JSON> asArray() { return cfma9HSfI as IList<JSON>; }
        public double asDouble() { return (double)cfma9HSfI; }
        /// <summary>
        /// Convert.ToInt64 and Convert.ToDouble accept any stored numeric kind, including byte and
        /// uint. ToInt64 throws OverflowException for a ulong above long.MaxValue.
        /// </summary>
        public long asNumber() { return Convert.ToInt64(cfma9HSfI); }
        public double asNumberFloat() { return Convert.ToDouble(cfma9HSfI); }
        public byte[] asBytes() { return (byte[])cfma9HSfI; }
    }
}
