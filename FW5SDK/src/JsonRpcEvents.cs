using System;
using System.Collections.Generic;
using JBusType;
using RenneRa;

namespace JsonRpcEvents
{
    /// <summary>
    /// The session's EVENT service: Emit calls every listener of the event's name.
    /// </summary>
    public class JsonRpcEventService : JsonRpcService
    {
        private static Dictionary<string, JsonRpcEventService> m_sessions = new Dictionary<string, JsonRpcEventService>();

        private Dictionary<string, List<Func<JsonValue, bool>>> m_listeners = new Dictionary<string, List<Func<JsonValue, bool>>>();

        private JsonRpcEventService(string a_sessionId) : base(a_sessionId, "EVENT")
        {
        }

        /// <summary>
        /// The session's EVENT service, registered on first use.
        /// </summary>
        public static JsonRpcEventService ForSession(string a_sessionId)
        {
            lock (m_sessions)
            {
                JsonRpcEventService l_service;
                if (!m_sessions.TryGetValue(a_sessionId, out l_service))
                {
                    l_service = new JsonRpcEventService(a_sessionId);
                    m_sessions.Add(a_sessionId, l_service);
                }
                return l_service;
            }
        }

        public void Listen(string a_name, Func<JsonValue, bool> a_listener)
        {
            lock (m_listeners)
            {
                if (!m_listeners.ContainsKey(a_name))
                    m_listeners.Add(a_name, new List<Func<JsonValue, bool>>());
                m_listeners[a_name].Add(a_listener);
            }
        }

        /// <summary>
        /// Returns false when no listener has the name.
        /// </summary>
        [JsonRpcMethod]
        public bool Emit(string a_name, JsonValue a_data)
        {
            List<Func<JsonValue, bool>> l_listeners;
            lock (m_listeners)
            {
                if (!m_listeners.TryGetValue(a_name, out l_listeners))
                    return false;
                l_listeners = new List<Func<JsonValue, bool>>(l_listeners);
            }
            foreach (var l_listener in l_listeners)
                l_listener(a_data);
            return true;
        }
    }

    /// <summary>
    /// Listens to events of a session; with a namespace, a name is heard as "NS.name".
    /// </summary>
    public class JsonRpcEventClient
    {
        private JsonRpcEventService m_service;
        private string m_ns;

        public JsonRpcEventClient(string a_sessionId, string a_ns = "")
        {
            m_service = JsonRpcEventService.ForSession(a_sessionId);
            m_ns = a_ns;
        }

        public void Listen(string a_name, Func<JsonValue, bool> a_listener)
        {
            m_service.Listen(m_ns == "" ? a_name : m_ns + "." + a_name, a_listener);
        }
    }
}
