using System.Collections;
using System.Collections.Generic;

namespace JBusType
{
    /// <summary>
    /// One key and value of an OBJECT, as a foreach over a JsonValue gives them.
    /// </summary>
    public struct jsonPair
    {
        public string key;
        public JsonValue value;

        public jsonPair(string a_key, JsonValue a_value)
        {
            key = a_key;
            value = a_value;
        }
    }

    /// <summary>
    /// Walks an OBJECT as jsonPair items and an ARRAY or BYTES as JsonValue items.
    /// </summary>
    public class jsonEnum : IEnumerator
    {
        private IEnumerator m_inner;
        private bool m_isObject;

        public jsonEnum(JSON a_json)
        {
            m_isObject = a_json.getType() == json_t.Object;
            if (m_isObject)
                m_inner = a_json.asObject().GetEnumerator();
            else if (a_json.getType() == json_t.Binary)
                m_inner = a_json.asBytes().GetEnumerator();
            else
                m_inner = a_json.asArray().GetEnumerator();
        }

        public object Current
        {
            get
            {
                if (m_isObject)
                {
                    var l_pair = (KeyValuePair<string, JSON>)m_inner.Current;
                    return new jsonPair(l_pair.Key, l_pair.Value);
                }
                return new JsonValue(m_inner.Current);
            }
        }

        public bool MoveNext() { return m_inner.MoveNext(); }

        public void Reset() { m_inner.Reset(); }
    }
}
