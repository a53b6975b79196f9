using System;
using System.Collections.Generic;
using System.Linq;
namespace JBusCore
{
    /// <summary>
    /// Service call proxy for process of JBus extension
    /// </summary>
    public sealed class JBusBridge
    {
        private string _mSessionId = "";
        private RenneRa.Handler _mRpcHandler;

        /// <summary>
        /// Initial instance.
        /// </summary>
        public JBusBridge() : this(RenneRa.Handler.DefaultSessionId())
        {
        }

        /// <summary>
        /// Initial instance.
        /// </summary>
        public JBusBridge(string a_sessionId)
        {
            _mSessionId = a_sessionId;
            // The handler is resolved once here, so every call made by this proxy uses this
            // session's channel.
            _mRpcHandler = RenneRa.Handler.GetSessionHandler(_mSessionId);
        }

        /// <summary>
        /// Call service command.
        /// </summary>
        public JBusType.JsonValue JCall(string a_command, JBusType.JSON a_param)
        {
            var l_param = new List<Object>();
            // Each element of the incoming array becomes its own call argument, so the service
            // receives them positionally rather than as one array.
            foreach (JBusType.JSON l_json in a_param.asArray())
            {
                l_param.Add(new JBusType.JsonValue(l_json));
            }
            return _mRpcHandler.JCall(a_command, l_param.ToArray());
        }
    }
}
