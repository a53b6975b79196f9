using System;
using JBusType;

namespace RenneRa
{
    /// <summary>
    /// Member names of a JSON-RPC 2.0 message.
    /// </summary>
    public static class JSONRPC
    {
        public const string RPC_VER = "jsonrpc";
        public const string RPC_VER_STR = "2.0";
        public const string RPC_ID = "id";
        public const string RPC_RES = "result";
        public const string RPC_PARAM = "params";
        public const string RPC_METHOD = "method";
        public const string RPC_ERROR = "error";
    }

    /// <summary>
    /// Messages of the JSON-RPC 2.0 error codes.
    /// </summary>
    public static class JSONException
    {
        public const string INVALID_PARAMS = "Invalid params";
        public const string INTERNAL_ERROR = "Internal error";
    }

    /// <summary>
    /// An error a service answers with: its code, message and data go into the response's error.
    /// </summary>
    public class JsonRpcException : Exception
    {
        private object m_data;

        public int Code { get; private set; }

        public JsonRpcException(int a_code, string a_message, object a_data) : base(a_message)
        {
            Code = a_code;
            m_data = a_data;
        }

        public JsonValue ToJson()
        {
            JsonValue l_error = new JsonValue(json_t.Object);
            l_error["code"] = Code;
            l_error["message"] = Message;
            l_error["data"] = m_data == null ? new JsonValue(json_t.Null) : new JsonValue(m_data.ToString());
            return l_error;
        }

        public static JsonValue error(int a_code, string a_message, Exception a_err)
        {
            return new JsonRpcException(a_code, a_message, a_err.Message).ToJson();
        }
    }
}
