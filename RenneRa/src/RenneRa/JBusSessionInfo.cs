/*
 * The constructor passes the session id and an empty namespace to the base, then keeps that
 * session's handler.
 */
namespace RenneRa
{
    public partial class Handler
    {
        public partial class JBusSessionInfo
        {
            public JBusSessionInfo(string sessionId) : base(sessionId, "")
            {
                m_handler = Handler.GetSessionHandler(sessionId);
            }
        }
    }
}
