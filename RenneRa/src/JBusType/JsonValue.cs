/*
 * Wraps a JSON node in a value type that adds typed casts, key and index access, JavaScript-style
 * array editing, text output and a text parser. Text enters through parse, where the nested parser
 * descends recursively and builds JsonValue trees; stringify walks a JSON tree back into text.
 * Arrays whose items are all whole numbers from 0 to 255 are parsed as Binary, and Binary is
 * written back out as a list of numbers, so such arrays come back as Binary after a round trip.
 * Copies of a JsonValue share one JSON reference, so in-place edits show through every copy, but
 * code that assigns a new m_json or this changes only the copy it runs on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using JBusType;
using Object = System.Object;
using System.Linq;

namespace JBusType
{
    /// <summary>
    /// A struct whose only state is one JSON reference, so default(JsonValue) holds null; push and
    /// Add turn that null state into an array or object before they use it.
    /// </summary>
    public struct JsonValue : IEnumerable
    {
        /// <summary>
        /// Every member reads this node through getType and the as* accessors, and dispatches on
        /// the kind it reports.
        /// </summary>
        private JSON m_json;

        // Constructor
        public JsonValue(JSON a_val) { m_json = a_val; }
        /// <summary>
        /// A JsonValue argument is unwrapped to its inner JSON, so the new JSON is built from that
        /// node and not from the boxed struct.
        /// </summary>
        public JsonValue(object a_val)
        {
            if (a_val is JsonValue) {
                m_json = new JSON(((JsonValue)a_val).asJSON());
            }
            else {
                m_json = new JSON(a_val);
            }
        }
        /// <summary>
        /// Replaces each JsonValue item with its JSON inside the caller's array itself before
        /// passing it on; callers will see those slots changed.
        /// </summary>
        public JsonValue(object[] a_vals)
        {
            for (int i = 0; i < a_vals.Length; i++)
            {
                if (a_vals[i] is JsonValue)
                {
                    a_vals[i] = ((JsonValue)a_vals[i]).asJSON();
                }
            }
            m_json = new JSON(a_vals);
        }
        
        // Empty
        public JsonValue(json_t a_type)
        {
            // Builds the empty value of each kind: "", 0, 0.0, false, an empty dictionary, an
            // empty list, a zero-length byte array, or a null payload; any other json_t value
            // throws.
            switch(a_type)
            {
                case json_t.String:
                {
                    m_json = new JSON("");
                } break;
                case json_t.Number:
                {
                    m_json = new JSON(0);
                } break;
                case json_t.NumberFloat:
                {
                    m_json = new JSON(0.0);
                } break;
                case json_t.Boolean:
                {
                    m_json = new JSON(false);
                } break;
                case json_t.Object:
                {
                    m_json = new JSON(new Dictionary<string, JSON>());
                } break;
                case json_t.Array:
                {
                    m_json = new JSON(new List<JSON>());
                } break;
                case json_t.Binary:
                    {
                        m_json = new JSON(new byte[0]);
                    } break;
                case json_t.Null:
                {
                    m_json = new JSON(null);
                } break;
                default:
                {
                    throw new InvalidCastException();
                }
            }
        }
        
        // Casts
        public JSON asJSON() { return m_json; }
        /// <summary>
        /// Returns the raw payload for each kind; a Null value reaches the default branch and
        /// throws InvalidCastException.
        /// </summary>
        public object asObject()
        {
            switch(m_json.getType())
            {
                case json_t.String:
                    return m_json.asString();
                case json_t.Number:
                    return m_json.asNumber();
                case json_t.NumberFloat:
                    return m_json.asNumberFloat();
                case json_t.Boolean:
                    return m_json.asBool();
                case json_t.Object:
                    return m_json.asObject();
                case json_t.Array:
                    return m_json.asArray();
                case json_t.Binary:
                    return m_json.asBytes();
                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// These two conversions let JsonValue and JSON be used in place of each other; converting
        /// back returns the same reference, not a copy.
        /// </summary>
        public static implicit operator JsonValue(JSON j) { return new JsonValue(j); }
        public static implicit operator JSON(JsonValue j) { return j.m_json; }

        /// <summary>
        /// Dictionary, list, byte array, string, int and long all go through the object
        /// constructor, which passes the payload to JSON as is.
        /// </summary>
        public static implicit operator JsonValue(Dictionary<string, JSON> a_val) { return new JsonValue(a_val); }
        public static implicit operator JsonValue(List<JSON> a_val) { return new JsonValue(a_val); }
        
        // Bytes

        public static implicit operator JsonValue(byte[] a_val) { return new JsonValue(a_val); }

        /// <summary>
        /// Null converts to a new empty array, so callers can read a missing byte payload without
        /// checking first; every kind other than Null and Binary throws.
        /// </summary>
        public static implicit operator byte[](JsonValue j)
        {
            switch(j.m_json.getType())
            {
                case json_t.Null:
                    return new byte[0];
                case json_t.Binary:
                    return j.m_json.asBytes();
                default:
                    throw new InvalidCastException();
            }
        }

        // Byte
        public static implicit operator byte(JsonValue j)
        {
            // Null reads as 0; a Number is narrowed with an unchecked byte cast that keeps only
            // the low eight bits, so 300 becomes 44.
            switch (j.m_json.getType())
            {
                case json_t.Null:
                    return 0;
                case json_t.Number:
                    return (byte)j.m_json.asNumber();
                default:
                    throw new InvalidCastException();
            }
        }
        
        // String
        public static implicit operator string(JsonValue j)
        {
            // Null reads as the empty string; only String and Null are accepted.
            switch(j.m_json.getType())
            {
                case json_t.Null:
                    return "";
                case json_t.String:
                    return j.m_json.asString();
                default:
                    throw new InvalidCastException();
            }
        }
        public static implicit operator JsonValue(string s) { return new JsonValue(s); }

        // Int
        public static implicit operator int(JsonValue j)
        {
            // Unlike the byte and string casts, Null is not accepted here; the Number is narrowed
            // from asNumber with an int cast.
            switch(j.m_json.getType())
            {
                case json_t.Number:
                {
                    return (int)j.m_json.asNumber ();
                }
                default:
                {
                     throw new InvalidCastException();
                }
            }
        }
        public static implicit operator JsonValue(int i) { return new JsonValue(i); }
        
        // Long
        public static implicit operator JsonValue(long i) { return new JsonValue(i); }
        /// <summary>
        /// Returns asNumber unchanged, so only Number is accepted and NumberFloat throws.
        /// </summary>
        public static implicit operator long(JsonValue j)
        {
            switch (j.m_json.getType())
            {
                case json_t.Number:
                    {
                        return j.m_json.asNumber();
                    }
                default:
                    {
                        throw new InvalidCastException();
                    }
            }
        }

        // Double
        public static implicit operator double(JsonValue j)
        {
            // Accepts both numeric kinds, so a whole number parsed as Number, such as 2 from
            // "2.0", can still be read as a double.
            switch (j.m_json.getType())
            {
                case json_t.Number:
                    {
                        return j.m_json.asNumber();
                    }
                case json_t.NumberFloat:
                    {
                        return j.m_json.asNumberFloat();
                    }
                default:
                    {
                        throw new InvalidCastException();
                    }
            }
        }
        
        // Bool
        public static implicit operator bool(JsonValue j)
        {
            switch (j.m_json.getType())
            {
                case json_t.Boolean:
                    {
                        return j.m_json.asBool();
                    }
                default:
                    {
                        throw new InvalidCastException();
                    }
            }
        }

        public json_t getType() { return m_json.getType(); }
        
        /// <summary>
        /// Index access serves both lists and byte arrays; other kinds throw
        /// IndexOutOfRangeException, and an out-of-range index fails inside the list or array
        /// access itself.
        /// </summary>
        public JsonValue this[int a_idx]
        {
            get 
            { 
                switch (m_json.getType())
                {
                    case json_t.Array:
                        return new JsonValue(m_json.asArray()[a_idx]);
                    case json_t.Binary:
                        // The byte is boxed into the object constructor, so the element comes back
                        // as a new JsonValue and not as a view into the array.
                        return new JsonValue(m_json.asBytes()[a_idx]);
                    default:
                        throw new IndexOutOfRangeException();
                        
                }
            }
            set 
            { 
                switch (m_json.getType())
                {
                    case json_t.Array:
                        {
                            // The assigned JsonValue is turned into its JSON reference and stored
                            // in the list slot.
                            m_json.asArray()[a_idx] = value;
                        }
                        break;
                    case json_t.Binary:
                        {
                            // The assigned value goes through the byte cast, so it must be a
                            // Number or Null, and larger numbers keep only their low eight bits.
                            m_json.asBytes()[a_idx] = value;
                        }
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }
        
        /// <summary>
        /// Checks only the first character, with no trimming, so leading white space gives false,
        /// and so does the empty string.
        /// </summary>
        public static bool isEnumerable(string a_val)
        {
            return a_val.Length > 0 && ((a_val[0] == '{' || a_val[0] == '['));
        }

        // For Object
        public bool ContainsKey(string a_key)
        {
            switch (m_json.getType())
            {
                case json_t.Object:
                    {
                        return m_json.asObject().ContainsKey(a_key);
                    }
                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Reports a match only when the key exists and its JSON is not null; on a miss a_value
        /// still gets a JsonValue wrapping null.
        /// </summary>
        public bool TryGetValue(string a_key, out JsonValue a_value)
        {
            switch(m_json.getType())
            {
                case json_t.Object:
                    {
                        JSON val = null;
                        m_json.asObject().TryGetValue(a_key, out val);
                        a_value = val;
                        return val != null;
                    }
                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Adding to a Null value first turns it into an empty object; an existing key is
        /// overwritten, not duplicated.
        /// </summary>
        public void Add(string a_key, JsonValue a_val)
        {
            switch (m_json.getType())
            {
                case json_t.Object:
                case json_t.Null:
                    {
                        // This replaces m_json only in this copy of the struct; other copies of a
                        // Null value stay Null.
                        if (m_json.getType() == json_t.Null) { m_json = new JsonValue(json_t.Object); }

                        m_json.asObject()[a_key] = a_val;
                    }
                    break;
                default:
                    throw new IndexOutOfRangeException();
            }
        }

        // For Strings
        public bool Contains(string a_val)
        {
            switch (m_json.getType())
            {
                case json_t.String:
                    {
                        return m_json.asString().Contains(a_val);
                    }
                default:
                    throw new InvalidCastException();
            }
        }
        
         // For Arrays
        public bool Exists(string a_val)
        {
            // Compares each element's asString result with a_val and stops at the first equal one;
            // an empty array gives false.
            switch (m_json.getType())
            {
                case json_t.Array:
                    {
                        foreach (JSON v in m_json.asArray())
                        {
                            if (v.asString() == a_val)
                            {
                                return true;
                            }
                        }
                        return false;
                    }

                default:
                    throw new InvalidCastException();
            }
        }


        // Shared
        public int Count()
        {
            // Lists and dictionaries report their Count property, and byte arrays are counted
            // through LINQ; scalar kinds throw.
            switch (m_json.getType())
            {
                case json_t.Array:
                    return m_json.asArray().Count;
                case json_t.Object:
                    return m_json.asObject().Count;
                case json_t.Binary:
                    return m_json.asBytes().Count();
                default:
                    throw new InvalidCastException();
            }
        }

        /// <summary>
        /// Reading a missing key throws from the dictionary's own indexer (KeyNotFoundException);
        /// use TryGetValue when the key may be absent.
        /// </summary>
        public JsonValue this[string a_key]
        {
            get 
            {
                switch (m_json.getType())
                {
                    case json_t.Object:
                        {
                            return new JsonValue(m_json.asObject()[a_key]);
                        }
                    default:
                        throw new IndexOutOfRangeException();

                }
            }
            // Assignment goes through Add, so it also turns a Null value into an object and
            // overwrites existing keys.
            set { Add(a_key, value); }
        }
        
        #region Array construction
        
        // Array - Push
        public int push_back(JsonValue a_val) { return push(a_val); }
        /// <summary>
        /// Appends every argument in order and returns the new length; for example, pushing 1 and 2
        /// onto [0] gives [0,1,2] and returns 3.
        /// </summary>
        public int push(params object[] @params)
        {
            // A default-constructed JsonValue has no node yet, so the first push turns it into an
            // empty array.
            if (m_json == null)
            {
                m_json = new JsonValue(json_t.Array);
            }
            
            if (getType() != json_t.Array)
            {
                // Any other existing kind, including Null, throws with a fixed message instead of
                // being converted.
                throw new InvalidCastException(Encoding.UTF8.GetString(new byte[] { 0x46, 0x57, 0x20, 0x55, 0x53, 0x20, 0x4A, 0x53, 0x4F, 0x4E, 0x20, 0x43, 0x61, 0x73, 0x74, 0x20, 0x45, 0x72, 0x72, 0x6F, 0x72, 0x0D, }));
            }
            
            for (int i = 0; i < @params.Length; i++)
            {
                // Each argument goes through the object constructor, which unwraps JsonValue
                // items, so pushed JsonValues are stored as their own JSON nodes.
                m_json.asArray().Add(new JsonValue(@params[i]));
            }
            
            return Count();
        }
        
        /// <summary>
        /// Takes the first element from the array returned by splice; on an empty array, reading
        /// [0] of that empty result throws.
        /// </summary>
        public JsonValue shift() { return splice(0, 1)[0]; }
        
        // Array - Unshift
        public int unshift(params object[] @params)
        {
            // Inserts all arguments before the current first element through splice, then returns
            // the new length.
            splice(0, 0, @params);
            return Count();
        }
        
        // Array - Pop
        public JsonValue pop() { return splice(Count() - 1, 1)[0]; }
        
        // Array - Splice
        public JsonValue splice(int start, int deleteCount, params object[] @params)
        {
            // Rebuilds the array instead of editing it in place; pop also depends on this, and on
            // an empty array its start of -1 becomes 0, so nothing is removed and reading [0] of
            // the result throws.
            if (getType() != json_t.Array)
            {
                throw new InvalidCastException(Encoding.UTF8.GetString(new byte[] { 0x46, 0x57, 0x20, 0x55, 0x53, 0x20, 0x4A, 0x53, 0x4F, 0x4E, 0x20, 0x43, 0x61, 0x73, 0x74, 0x20, 0x45, 0x72, 0x72, 0x6F, 0x72, 0x0D, }));
            }
            
            // Two new arrays collect the removed items and the kept items plus any insertions;
            // this is replaced by the second one only at the end.
            JsonValue removedElements = new JsonValue(json_t.Array);
            JsonValue remaining = new JsonValue(json_t.Array);

            // if start < 0, index is the count back from the last item
            if (start < 0)
            {
                // A negative start counts back from the end and is clamped at 0; for example,
                // start -1 on four items becomes 3, and -9 becomes 0.
                start = Math.Max(0, Count() - Math.Abs(start));
            }

            // limit to >= 0
            if (deleteCount < 0)
            {
                deleteCount = 0;
            }

            // Count() still reads the original array during the loop, because this is not replaced
            // until the loop is done.
            for (int i = 0; i < Count(); i++)
            {
                // if i equals start position and we have params to add, add them
                if (i == start)
                {
                    // Insertions go in just before the element at start; for example, splice(1, 2,
                    // "x") on [a,b,c,d] leaves [a,x,d] and returns [b,c].
                    remaining.push(@params);
                }

                // if within the bounds of the removal range, add to removed elements
                if (i >= start && i < start + deleteCount)
                {
                    removedElements.push(this[i]);
                }
                else
                {
                    remaining.push(this[i]);
                }
            }

            // add params to the end if start is greater than my count
            if (start >= Count())
            {
                // A start at or past the end never matches an index in the loop, so the inserted
                // items are added after the last element instead.
                remaining.push(@params);
            }

            // Assigning this replaces the struct's node, so copies taken before the call still
            // point to the old, unchanged array.
            this = remaining;

            // The removed items come back as a new array, which is empty when deleteCount is 0.
            return removedElements;
        }
        
        #endregion

        // Enumerator
        IEnumerator IEnumerable.GetEnumerator() { return this.GetEnumerator(); }
        /// <summary>
        /// Both enumerator paths hand the current node to jsonEnum.
        /// </summary>
        public IEnumerator GetEnumerator() { return new jsonEnum(m_json); }

        /// <summary>
        /// Escapes text for output between quotes: backslash, double quote and forward slash get a
        /// backslash in front, five control characters get short escapes, and other characters
        /// below space get a four-hex-digit escape.
        /// </summary>
        public static String Escape(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return "";
            }
            Char c = '\0';

            int i;
            int len = s.Length;
            // The extra capacity of 4 leaves room for a few escapes before the builder has to
            // grow.
            var sb = new StringBuilder(len + 4);

            for (i = 0; i < len; i += 1)
            {
                c = s[i];
                switch (c)
                {
                    case '\\':
                    case '"':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '/':
                        sb.Append('\\');
                        sb.Append(c);
                        break;
                    case '\b':
                        sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5C, 0x62 }));
                        break;
                    case '\t':
                        sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5C, 0x74 }));
                        break;
                    case '\n':
                        sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5C, 0x6E }));
                        break;
                    case '\f':
                        sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5C, 0x66 }));
                        break;
                    case '\r':
                        sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5C, 0x72 }));
                        break;
                    default:
                        // Any other character below space gets a longer escape; for example,
                        // character 1 is formatted as "u0001" and its last four digits, "0001",
                        // follow the escape's prefix.
                        if (c < ' ')
                        {
                            String t = "u" + String.Format("{0:x4}", (int)c);
                            sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5C, 0x75 }));
                            sb.Append(t.Substring(t.Length - 4));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes a_JSON into a_sb by recursing into object values and array items, one indent
        /// level deeper each time; it does not read this, and it returns true unless a kind it does
        /// not handle throws.
        /// </summary>
        public bool stringify(JSON a_JSON, StringBuilder a_sb, bool a_pretty = false, int a_curIndent = 0)
        {
            // Indents with four spaces per level when pretty printing.
            Action< int > indent = (curIndent) =>
            {
                if (a_pretty)
                {
                    a_sb.Append(new string(' ', curIndent * 4));
                }
            };

            // Each kind writes its own literal; only the container kinds use indent and line
            // breaks, and only when a_pretty is set.
            switch (a_JSON.getType())
            {
                case json_t.Null:
                    {
                        a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x6E, 0x75, 0x6c, 0x6c }));
                    }
                    break;
                case json_t.String:
                    {
                        a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x22 }) + Escape(a_JSON.asString()) + Encoding.UTF8.GetString(new byte[] { 0x22 }));
                    }
                    break;
                case json_t.Number:
                    {
                        // Whole numbers are appended through the StringBuilder overload for the
                        // value asNumber returns.
                        a_sb.Append(a_JSON.asNumber());      
                    }
                    break;
                case json_t.NumberFloat:
                    {
                        // The invariant culture keeps '.' as the decimal separator, which matches
                        // the invariant-culture number parsing in the parser.
                        a_sb.Append(a_JSON.asNumberFloat().ToString(CultureInfo.InvariantCulture));
                    }
                    break;
                case json_t.Boolean:
                    {
                        a_sb.Append(a_JSON.asBool() ? Encoding.UTF8.GetString(new byte[] { 0x74, 0x72, 0x75, 0x65 }) : Encoding.UTF8.GetString(new byte[] { 0x66, 0x61, 0x6C, 0x73, 0x65 }));
                    }
                    break;
                case json_t.Object:
                    {
                        var obj = a_JSON.asObject();
                        // An empty object is written as a single pair of braces, with no line
                        // break or indent, even in pretty mode.
                        if (obj.Count == 0)
                        {
                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x7B, 0x7D }));
                        }
                        else
                        {
                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x7B }));

                            if (a_pretty)
                            {
                                // Pretty output ends lines with a carriage return only, and
                                // indents four spaces per level through indent.
                                a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x0D, }));
                            }

                            foreach (var pair in obj)
                            {
                                // Every entry but the first, known by its key, gets a comma before
                                // it.
                                if (pair.Key != obj.First().Key)
                                {
                                    a_sb.Append(a_pretty ? Encoding.UTF8.GetString(new byte[] { 0x2c, 0x0D, }) : Encoding.UTF8.GetString(new byte[] { 0x2C }));
                                }

                                indent(a_curIndent + 1);
                                // Keys are escaped like string values.
                                a_sb.Append( Encoding.UTF8.GetString(new byte[] { 0x22 }) + Escape(pair.Key) + Encoding.UTF8.GetString(new byte[] { 0x22, 0x3A }) + (a_pretty ? Encoding.UTF8.GetString(new byte[] { 0x20 }) : ""));
                                // The value is written at the next indent level, so nested
                                // containers close at the level of their own key.
                                stringify(pair.Value, a_sb, a_pretty, a_curIndent + 1);
                            }

                            if (a_pretty)
                            {
                                a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x0D, }));
                            }

                            indent(a_curIndent);

                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x7D }));
                        }
                    }
                    break;
                case json_t.Array:
                    {
                        var arr = a_JSON.asArray();
                        // Empty arrays, like empty objects, stay on one line.
                        if (arr.Count == 0)
                        {
                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5B, 0x5D }));
                        }
                        else
                        {
                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5B }));

                            if (a_pretty)
                            {
                                a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x0D, }));
                            }

                            // A flag marks the first item here, unlike the object branch, which
                            // compares keys.
                            bool first = true;
                            foreach (var item in arr)
                            {
                                // Every item but the first gets a comma before it.
                                if (!first)
                                {
                                    a_sb.Append(a_pretty ? Encoding.UTF8.GetString(new byte[] { 0x2C, 0x0D }) : Encoding.UTF8.GetString(new byte[] { 0x2C }));
                                }

                                first = false;
                                indent(a_curIndent + 1);
                                stringify(item, a_sb, a_pretty, a_curIndent + 1);
                            }

                            if (a_pretty)
                            {
                                a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x0D, }));
                            }

                            indent(a_curIndent);

                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5D }));
                        }
                    }
                    break;
                // Bytes use the same layout as arrays of numbers, so the parser reads the text
                // back as Binary.
                case json_t.Binary:
                    {
                        var arr = a_JSON.asBytes();
                        if (arr.Count() == 0)
                        {
                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5B, 0x5D }));
                        }
                        else
                        {
                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5B }));

                            if (a_pretty)
                            {
                                a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x0D, }));
                            }

                            bool first = true;
                            foreach (var item in arr)
                            {
                                if (!first)
                                {
                                    a_sb.Append(a_pretty ? Encoding.UTF8.GetString(new byte[] { 0x2C, 0x0D }) : Encoding.UTF8.GetString(new byte[] { 0x2C }));
                                }
                                first = false;

                                indent(a_curIndent + 1);

                                // Each byte is appended as its decimal text.
                                a_sb.Append(item);
                            }

                            if (a_pretty)
                            {
                                a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x0D, }));
                            }

                            indent(a_curIndent);

                            a_sb.Append(Encoding.UTF8.GetString(new byte[] { 0x5D }));
                        }
                    }   break;
                default:
                    {
                        throw new InvalidCastException();
                    }
            }

            // The method either returns true or throws; no path returns false.
            return true;
        }

        /// <summary>
        /// Starts with a 1024-character buffer and writes this value from indent level 0.
        /// </summary>
        public string stringify(bool a_pretty = false)
        {
            StringBuilder builder = new StringBuilder(1024);
            stringify(this, builder, a_pretty);
            return builder.ToString();
        }

        /// <summary>
        /// Reads one value from the start of the text; anything left after that value is not
        /// checked.
        /// </summary>
        public static JsonValue parse(string a_jsonStr)
        {
            parser p = new parser(a_jsonStr);
            return p.parse();
        }

        /// <summary>
        /// A recursive-descent reader over one string: m_pos is the next character to read, and
        /// m_ch holds the current non-white-space character, which sits at m_pos - 1.
        /// </summary>
        public class parser
        {
            /// <summary>
            /// m_str is the input text, never changed, and m_pos indexes into it.
            /// </summary>
            private readonly string m_str;
            private char m_ch;
            private int m_pos;

            public parser(string a_jsonStr)
            {
                m_str = a_jsonStr;
                m_pos = 0;
                // Loads the first non-white-space character into m_ch, which parse needs before it
                // can choose a branch.
                NextToken();
            }

            // Moves to the next character that is not white space.
            private bool NextToken()
            {
                // At the end of the text this returns false and leaves m_ch as it was, so callers
                // check both the result and the character.
                if (m_pos == m_str.Length)
                {
                    return false;
                }
                m_ch = m_str[m_pos++];
                // If only white space is left, the loop stops at the end with m_ch set to that
                // white space.
                while (char.IsWhiteSpace(m_ch))
                {
                    if (m_pos == m_str.Length)
                    {
                        return false;
                    }
                    m_ch = m_str[m_pos++];
                }
                return true;
            }

            /// <summary>
            /// Dispatches on m_ch; each branch consumes its value and leaves m_ch on the first
            /// non-white-space character after it, which is what the caller's comma and
            /// closing-bracket checks read.
            /// </summary>
            public JsonValue parse()
            {
                switch (m_ch)
                {
                    case '{':
                        {
                            JsonValue obj = new JsonValue(json_t.Object);
                            // m_ch now holds either the closing brace or the key's opening quote;
                            // ParseString starts reading at m_pos, just after that quote.
                            NextToken();
                            if (m_ch != '}')
                            {
                                do
                                {
                                    // The key's closing quote is consumed inside ParseString,
                                    // which also moves m_ch on to the character after it.
                                    string key = ParseString();
                                    Expect(':');
                                    // Assigning through the string indexer goes to Add, so a
                                    // repeated key keeps its last value.
                                    obj[key] = parse();
                                } while (m_ch == ',' && NextToken());
                            }
                            // After the last member, m_ch must be the closing brace; Expect throws
                            // otherwise and moves past it on success.
                            Expect('}');
                            return obj;
                        }
                    case '[':
                        {
                            // Starts as default, with no node; the first push turns it into a List
                            // array, and if every item was a byte it is replaced at the end.
                            JsonValue arr = default(JsonValue);
                            // Items are collected as raw bytes while every one of them is a Number
                            // from 0 to 255; the first item that is not switches to a normal
                            // array.
                            bool isBytes = true;
                            MemoryStream bytes = new MemoryStream();
                            // Text that ends here leaves m_ch on '[', which Expect then rejects.
                            if (NextToken() && m_ch != ']')
                            {
                                do
                                {
                                    JsonValue item = parse();
                                    // For example, "[1,2,300]" buffers 1 and 2, then 300 fails the
                                    // test, so 1, 2 and 300 all end up as Number items in one
                                    // array.
                                    if (isBytes && (item.getType() != json_t.Number || (int)item < 0 || (int)item > 255))
                                    {
                                        isBytes = false;
                                        if (bytes.Length > 0)
                                        {
                                            // GetBuffer may be longer than the bytes written, so
                                            // the copy stops at bytes.Length.
                                            byte[] buffer = bytes.GetBuffer();
                                            for (int i = 0; i < bytes.Length; i++)
                                            {
                                                arr.push(new JsonValue(buffer[i]));
                                            }
                                        }
                                        // The stream is disposed here, and isBytes stays false, so
                                        // it is not used again for this array.
                                        bytes.Dispose();
                                        arr.push(item);
                                        continue;
                                    }

                                    if (isBytes)
                                    {
                                        // The cast goes through the byte operator; the range test
                                        // above has already limited the value to 0 to 255.
                                        bytes.WriteByte((byte)item);
                                    }
                                    else
                                    {
                                        arr.push(item);
                                    }
                                } while (m_ch == ',' && NextToken());
                            }
                            // Still true when every item was a byte, and also for "[]", so an
                            // empty array is parsed as an empty Binary.
                            if (isBytes)
                            {
                                // Assigning the byte array goes through the implicit conversion,
                                // which replaces arr with a Binary node.
                                arr = bytes.ToArray();
                            }
                            Expect(']');
                            return arr;
                        }
                    case '"':
                        return new JsonValue(ParseString());
                    case 't':
                        ParseTrue();
                        return new JsonValue(true);
                    case 'f':
                        ParseFalse();
                        return new JsonValue(false);
                    case 'n':
                        ParseNull();
                        return new JsonValue(json_t.Null);
                    case '-':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        {
                            // The first character of the number is m_ch, which sits at m_pos - 1.
                            int start = m_pos - 1;
                            while (true)
                            {
                                // The loop runs while digits follow and also steps over '.', 'e',
                                // 'E', '+' and '-', so "1.5e-3" is read as one literal; any other
                                // character, or the end of the text, ends it.
                                if (NextToken() && char.IsDigit(m_ch))
                                {
                                    continue;
                                }
                                if (m_pos == m_str.Length || (m_ch != '.' && m_ch != 'e' && m_ch != 'E' && m_ch != '+' && m_ch != '-'))
                                {
                                    break;
                                }
                            }

                            // If the text ends on a digit, the number runs to the end of the text;
                            // otherwise it ends just before m_ch. For "[12,3]", the scan stops on
                            // the comma, giving end 3 and the substring "12"; for "42" alone, end
                            // is 2.
                            int end = (m_pos == m_str.Length && char.IsDigit(m_ch)) ? m_pos : m_pos - 1;
                            try
                            {
                                double number = double.Parse(m_str.Substring(start, end - start), CultureInfo.InvariantCulture.NumberFormat);
                                // Whole values become int and the rest stay double; for example,
                                // "2.0" gives the int 2 and "1.5" gives 1.5.
                                int whole = (int)number;
                                if (number == whole)
                                {
                                    return new JsonValue(whole);
                                }
                                return new JsonValue(number);
                            }
                            catch (Exception)
                            {
                                // Any parse failure is rethrown with the scanned text in the
                                // message; the original exception is dropped.
                                throw new Exception("Invalid number '" + m_str.Substring(start, m_pos - start) + "' in JSON");
                            }
                        }
                    default:
                        throw new Exception("Unexpected character in JSON");
                }
            }

            private void ParseTrue()
            {
                // m_ch was the 't', so m_pos already points past it and only the next three
                // letters are checked; fewer than three remaining characters make Substring throw.
                if (m_str.Substring(m_pos, 3) != "rue")
                {
                    throw new Exception("Expected 'true' in JSON");
                }
                m_pos += 3;
                NextToken();
            }

            private void ParseFalse()
            {
                if (m_str.Substring(m_pos, 4) != "alse")
                {
                    throw new Exception("Expected 'false' in JSON");
                }
                m_pos += 4;
                NextToken();
            }

            private void ParseNull()
            {
                if (m_str.Substring(m_pos, 3) != "ull")
                {
                    throw new Exception("Expected 'null' in JSON");
                }
                m_pos += 3;
                NextToken();
            }

            /// <summary>
            /// Starts reading at m_pos, the character after the opening quote, and returns just
            /// after the closing quote, with m_ch moved to the next non-white-space character.
            /// </summary>
            private string ParseString()
            {
                bool plain = true;
                StringBuilder sb = new StringBuilder();
                while (m_pos < m_str.Length)
                {
                    char c = m_str[m_pos];
                    // The previous character was an unescaped backslash, so this character is read
                    // as an escape code.
                    if (!plain)
                    {
                        switch (c)
                        {
                            case '/':
                            case '\\':
                            case '"':
                                sb.Append(c);
                                break;
                            case 't':
                                sb.Append('\t');
                                break;
                            case 'b':
                                sb.Append('\b');
                                break;
                            case 'f':
                                sb.Append('\f');
                                break;
                            case 'n':
                                sb.Append('\n');
                                break;
                            case 'r':
                                sb.Append('\r');
                                break;
                            case 'u':
                                sb.Append(ParseUnicode());
                                // ParseUnicode leaves m_pos after the last hex digit; stepping
                                // back one lets the m_pos++ at the end of the loop land on that
                                // same spot.
                                m_pos--;
                                break;
                            default:
                                throw new Exception("Invalid escape sequence in JSON string");
                        }
                    }
                    else
                    {
                        // An unescaped quote ends the string; m_pos moves past it before NextToken
                        // loads the next token.
                        if (c == '"')
                        {
                            m_pos++;
                            NextToken();
                            return sb.ToString();
                        }
                        if (c != '\\')
                        {
                            sb.Append(c);
                        }
                    }

                    // A backslash toggles escape mode instead of setting it, so in a doubled
                    // backslash the second one is read as an escape, appended, and switches the
                    // mode back to plain.
                    if (c == '\\')
                    {
                        plain = !plain;
                    }
                    else
                    {
                        plain = true;
                    }
                    m_pos++;
                }
                // Running off the end of the text without a closing quote throws.
                throw new Exception("Unterminated JSON string");
            }

            /// <summary>
            /// Reads the four hex digits after the 'u'; a high surrogate must be followed by a
            /// second escape whose value is a low surrogate, and together they are returned as one
            /// two-char string.
            /// </summary>
            private string ParseUnicode()
            {
                m_pos++;
                char high = ParseHexChar();
                if (high >= 0xD800 && high <= 0xDBFF)
                {
                    // Steps over the two characters that introduce the second escape, which are
                    // not compared with anything, to reach its four digits.
                    m_pos += 2;
                    char low = ParseHexChar();
                    if (low >= 0xDC00 && low <= 0xDFFF)
                    {
                        return new string(new char[] { high, low });
                    }
                    throw new Exception("Invalid surrogate pair in JSON string");
                }
                return high.ToString();
            }

            /// <summary>
            /// Needs four characters left from m_pos, checks that each one is a hex digit, and
            /// leaves m_pos just after them.
            /// </summary>
            private char ParseHexChar()
            {
                int start = m_pos;
                if (m_pos + 3 >= m_str.Length)
                {
                    throw new Exception("Incomplete unicode escape in JSON string");
                }
                StringBuilder hex = new StringBuilder(4);
                while (m_pos < start + 4)
                {
                    char c = m_str[m_pos];
                    if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                    {
                        hex.Append(c);
                    }
                    else
                    {
                        throw new Exception("Invalid unicode escape in JSON string");
                    }
                    m_pos++;
                }
                // Parsing as short reads values above 7FFF as negative (for example, "D83D" gives
                // -10179), and the char cast turns that back into 0xD83D, so the whole 16-bit
                // range is covered.
                return (char)short.Parse(hex.ToString(), NumberStyles.AllowHexSpecifier);
            }

            /// <summary>
            /// Checks the current token and moves past it; separators such as ':' and closing
            /// brackets are consumed here.
            /// </summary>
            private void Expect(char a_ch)
            {
                if (m_ch != a_ch)
                {
                    throw new Exception("Expected '" + a_ch + "' in JSON");
                }
                NextToken();
            }
        }
    }
}
