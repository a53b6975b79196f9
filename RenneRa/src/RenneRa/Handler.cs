using FWLogger;
using JBusType;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace RenneRa
{
    /// <summary>
    /// JSON RPC core handling for single instance
    /// </summary>
    public partial class Handler
    {
        // Static variables
        /// <summary>
        /// Dictionary for Handler with a key value of SessionID attached with JavaScript client
        /// </summary>
        private static Dictionary<string, Handler> sessionHandlers = null;

        /// <summary>
        /// Dictionary for JBusSessionInfo with a key value of SessionID attached with JavaScript client
        /// </summary>
        private static Dictionary<string, Handler.JBusSessionInfo> jBusInternalFunctions = null;

        /// <summary>
        /// Default immortal Session ID
        /// </summary>
        private static string m_sessionId = null;

        // <JSONRPCRPC.hpp> mimic statics here
        private static ConcurrentDictionary<int, object> SID_PARAMS = new ConcurrentDictionary<int, object>();

        private static ConcurrentDictionary<int, JsonRpcException> SID_EXCEPTION = new ConcurrentDictionary<int, JsonRpcException>();
        // </JSONRPCRPC.hpp> mimic statics here

        /// <summary>
        /// PreProcessHandler
        /// </summary>
        private PreProcessHandler m_preProcessHandler = null;

        private Func<JsonValue, JsonRpcException, JsonRpcException> filterException = null;

        private Stopwatch m_stopWatch = new Stopwatch();

        /// <summary>
        /// Session id that it sits on
        /// </summary>
        public string SessionId
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates the default immortal session with its handler
        /// </summary>
        static Handler()
        {
            // The default session id is a new GUID for each run of the app domain, and it is never
            // removed from either dictionary.
            m_sessionId = Guid.NewGuid().ToString();
            sessionHandlers = new Dictionary<string, Handler>();
            sessionHandlers.Add(m_sessionId, new Handler(m_sessionId));
            jBusInternalFunctions = new Dictionary<string, Handler.JBusSessionInfo>();
            jBusInternalFunctions.Add(m_sessionId, new Handler.JBusSessionInfo(m_sessionId));
        }

        /// <summary>
        /// To check default immortal session id
        /// </summary>
        /// <returns></returns>
        public static string DefaultSessionId()
        {
            return m_sessionId;
        }

        // Member variables
        /// <summary>
        /// Handler per information with a session id
        /// </summary>
        /// <param name="sessionId"></param>
        private Handler(string sessionId)
        {
            SessionId = sessionId;
            Handlers = new Dictionary<string, Delegate>();
            Classes = new Dictionary<string, JsonRpcService>();
        }

        /// <summary>
        /// Return Handler set to a given sessionId or to a new Handler set if sessionId does not exist.
        /// </summary>
        /// <param name="sessionId">string</param>
        /// <returns>instance of Handler</returns>
        public static Handler GetSessionHandler(string sessionId)
        {
            // Every read and add is under the lock, so two callers with the same new id cannot both
            // add it, and both dictionaries always gain the entry together. A null sessionId throws
            // from Dictionary.
            lock (sessionHandlers)
            {
                if (!sessionHandlers.ContainsKey(sessionId))
                {
                    sessionHandlers.Add(sessionId, new Handler(sessionId));
                    jBusInternalFunctions.Add(sessionId, new Handler.JBusSessionInfo(sessionId));
                }

                return sessionHandlers[sessionId];
            }
        }

        /// <summary>
        /// Default handler per session
        /// </summary>
        /// <returns>instance of Handler</returns>
        public static Handler GetSessionHandler()
        {
            lock (sessionHandlers)
                return sessionHandlers[m_sessionId];
        }

        /// <summary>
        /// Default handler set per runtime
        /// </summary>
        public static Handler DefaultHandler
        {
            get
            {
                lock (sessionHandlers)
                    return sessionHandlers[m_sessionId];
            }
        }

        /// <summary>
        /// Static methods of RPC context and exception
        /// </summary>    
        // <JSONRPCRPC.hpp> mimic method here
        /// <summary>
        /// RPC request context
        /// </summary>
        /// <returns>object</returns>
        public static object RpcContext()
        {
            // This returns null when called outside a task or when nothing is stored for the
            // current task id.
            if (Task.CurrentId.HasValue && SID_PARAMS.ContainsKey(Task.CurrentId.Value))
            {
                return SID_PARAMS[Task.CurrentId.Value];
            }

            return null;
        }
        // </JSONRPCRPC.hpp> mimic method here

        // <JSONRPCRPC.hpp> mimic method here
        /// <summary>
        /// Set JSON-RPC exception from service method, result would be same to returning exception
        /// </summary>
        /// <param name="exception">Exception to send to the requesting client</param>
        public static void RpcSetException(JsonRpcException exception)
        {
            // This must run inside a task, such as one started by JCallAsync; a plain synchronous
            // caller has no Task.CurrentId and gets InvalidOperationException.
            if (Task.CurrentId.HasValue)
                SID_EXCEPTION[Task.CurrentId.Value] = exception;
            else
            {
                throw new InvalidOperationException("Task.CurrentId is required");
            }
        }
        // </JSONRPCRPC.hpp> mimic method here

        // <JSONRPCRPC.hpp> mimic method here
        /// <summary>
        /// Reset  the static RPC context and exception for this task
        /// </summary>
        private void resetStaticRpcContextAndException()
        {
            if (Task.CurrentId.HasValue)
            {
                int sid = Task.CurrentId.Value;
                SID_EXCEPTION[sid] = null;
                JsonRpcException ignore;
                SID_EXCEPTION.TryRemove(sid, out ignore);
            }
        }
        // </JSONRPCRPC.hpp> mimic method here

        // From now, member methods     
        // Members
        /// <summary>
        /// List of service methods and datas
        /// </summary>
        public Dictionary<string, Delegate> Handlers
        {
            get;
            private set;
        }

        /// <summary>
        /// List of service class instances
        /// </summary>
        public Dictionary<string, JsonRpcService> Classes
        {
            get;
            private set;
        }

        /// <summary>
        /// Register a service
        /// </summary>
        /// <param name="key">Method name to register</param>
        /// <param name="handle">Delegate to fire when method is called</param>
        /// <returns>Always false</returns>
        public bool Register(string key, Delegate handle)
        {
            // Duplicate keys are ignored and the first registered delegate stays.
            if (!Handlers.ContainsKey(key))
                Handlers.Add(key, handle);
            return false;
        }

        /// <summary>
        /// Register an instanciable service
        /// </summary>
        /// <param name="key">Class name to register</param>
        /// <param name="obj">Service class to register</param>
        /// <returns>Always false</returns>
        public bool RegisterInstance(string key, JsonRpcService obj)
        {
            // An existing key keeps its first service instance.
            if (!Classes.ContainsKey(key))
                Classes.Add(key, obj);

            return false;
        }


        /// <summary>
        /// Call a service locally
        /// </summary>
        /// <param name="a_method">Method name to call</param>
        /// <param name="a_params">json source to call method with</param>
        /// <returns>json value</returns>
        public JsonValue JCall(string a_method, params object[] a_params)
        {
            Delegate func = null;
            if (!Handlers.TryGetValue(a_method, out func))
            {
                // An exception has occurred: 
                // You tried to call a function that is not registered with the dispatcher. 
                // A real server would probably use a logging facility to send the bug 
                // report to debugging.

                throw new JsonRpcException(
                   -32601,
                   "No such RPC-method: " + a_method,
                   "It is possible, that the request-json is malformed."
                );
            }

            bool bNotJsonRet = true;

            int index = -1;
            // The method's first parameter has no entry in a_params: while index is -1 the loop
            // only checks the return type, so method parameter n+1 is matched with a_params[n].
            // For a method with no parameters the body never runs, and the result is always
            // wrapped in a new JsonValue.
            foreach (var p in func.GetMethodInfo().GetParameters().Select(i => i.ParameterType))
            {
                if (index >= 0 && index < a_params.Length)
                {
                    // Arguments are converted in place, so the caller's array holds the converted
                    // values afterwards, and the log below shows them. Only JsonValue, int and
                    // uint targets are converted from plain objects; other types are passed to
                    // DynamicInvoke unchanged.
                    if (!(a_params[index] is JsonValue))
                    {
                        if (p == typeof(JsonValue))
                            a_params[index] = new JsonValue(a_params[index]);
                        else if (p == typeof(int))
                            a_params[index] = Convert.ToInt32(a_params[index]);
                        else if (p == typeof(uint))
                            a_params[index] = Convert.ToUInt32(a_params[index]);
                    }
                    else if (p != typeof(JsonValue))
                        a_params[index] = ((JsonValue)a_params[index]).asObject();
                }
                else if (func.Method.ReturnType == typeof(JsonValue))
                    bNotJsonRet = false;

                index++;
            }

            // The watch is only restarted when logging is on, and it times just the invocation and
            // the wrapping of the result, not the argument conversion.
            if (Logger.Enabled)
                m_stopWatch.Restart();

            // DynamicInvoke wraps anything the service throws in a TargetInvocationException and
            // throws TargetParameterCountException when the argument count does not match; Handle
            // relies on both.
            var ret = func.DynamicInvoke(a_params);
            JsonValue ret_json = (bNotJsonRet) ? new JsonValue(ret) : (JsonValue)ret;

            if (Logger.Enabled)
            {
                m_stopWatch.Stop();

                StringBuilder sb = new StringBuilder(1024);
                foreach (var p in a_params)
                {
                    if (sb.Length > 0)
                        sb.Append(" , ");

                    var s = Convert.ToString(p);
                    // Each argument is cut to 200 characters in the log; a 350-character string
                    // logs only its first 200.
                    sb.Append(s.Substring(0, (s.Length > 200) ? 200 : s.Length));
                }

                Logger.Info(
                    "Elapsed Time " +
                    m_stopWatch.ElapsedMilliseconds.ToString().PadLeft(5) +
                    "ms" +
                    ", [MT: " + a_method +
                    ", " +
                    sb.ToString() +
                    "]",
                    "JCall",
                    "json.cs",
                    255
                );
            }

            return ret_json;
        }

        /// <summary>
        /// Async call a service locally
        /// </summary>
        /// <param name="a_method"></param>
        /// <param name="a_params"></param>
        /// <returns>Task json value</returns>
        public Task<JsonValue> JCallAsync(string a_method, params object[] a_params)
        {
            // Task.Run gives the call a Task.CurrentId, which RpcSetException needs and RpcContext
            // uses as its key.
            return Task.Run(() => { return JCall(a_method, a_params); });
        }

        public string CreateInstanceOf(string a_className, params object[] a_params)
        {
            if (Classes.ContainsKey(a_className))
            {
                int cnt = 0;
                // The number counts the keys that already start with "Class_". With "Foo" and
                // "Foo_0_" present the new name is "Foo_1_".
                foreach (var kv in Classes)
                {
                    if (kv.Key.StartsWith(a_className + "_"))
                        cnt++;
                }

                string a_instanceName = a_className + "_" + cnt.ToString() + "_";
                try
                {
                    Classes[a_className].CreateInstanceOf(a_instanceName, a_params);
                    return a_instanceName;
                }
                catch (JsonRpcException)
                {
                    // Returning the class name itself means no instance was made, so callers can
                    // compare the result to a_className. Exceptions other than JsonRpcException
                    // propagate.
                    return a_className;
                }
            }
            else
            {
                return a_className;
            }
        }

        /// <summary>
        /// Handle a Json Rpc request
        /// </summary>
        /// <param name="Rpc">Json request</param>
        /// <param name="RpcContext">Optional parameters to store with the calling context</param>
        /// <returns></returns>
        public JsonValue Handle(JsonValue Rpc, object RpcContext = null)
        {
            // response is a JSON object
            JsonValue response = new JsonValue(json_t.Object);
            // The result starts as JSON null, so a failed call still answers with the request id
            // and a null result next to the error.
            response[JSONRPC.RPC_VER] = JSONRPC.RPC_VER_STR;
            response[JSONRPC.RPC_ID] = Rpc[JSONRPC.RPC_ID];
            response[JSONRPC.RPC_RES] = new JsonValue(json_t.Null);

            // Parameters must be a positional array. They are turned into plain objects here, and
            // JCall converts them back to the types the method declares.
            object[] args = new object[Rpc[JSONRPC.RPC_PARAM].Count()];
            for (int i = 0; i < Rpc[JSONRPC.RPC_PARAM].Count(); i++)
            {
                args[i] = Rpc[JSONRPC.RPC_PARAM][i].asObject();
            }

            try
            {
                response[JSONRPC.RPC_RES] = JCall((string)Rpc[JSONRPC.RPC_METHOD], args);
            }
            catch (Exception Err)
            {
                // These checks run in order and a later match overwrites the error set by an
                // earlier one. A service's own JsonRpcException, found as the inner exception,
                // therefore wins over the generic -32603 internal error, which any other failure
                // gets too. The codes are the JSON-RPC 2.0 ones for invalid params (-32602) and
                // internal error (-32603).
                if (Err is TargetParameterCountException)
                    response[JSONRPC.RPC_ERROR] = JsonRpcException.error(
                        -32602,
                        JSONException.INVALID_PARAMS,
                        Err
                    );

                if (Err is JsonRpcException)
                    response[JSONRPC.RPC_ERROR] = (Err as JsonRpcException).ToJson();

                if (Err.InnerException != null &&
                    Err.InnerException is JsonRpcException)
                    response[JSONRPC.RPC_ERROR] =
                        (Err.InnerException as JsonRpcException).ToJson();
                else if (Err.InnerException != null)
                    response[JSONRPC.RPC_ERROR] = JsonRpcException.error(
                        -32603,
                        JSONException.INTERNAL_ERROR,
                        Err.InnerException
                    );
                else if (!response.ContainsKey(JSONRPC.RPC_ERROR))
                    response[JSONRPC.RPC_ERROR] = JsonRpcException.error(-32603, JSONException.INTERNAL_ERROR, Err);
            }

            return response;
        }

        internal void SetExceptionProcessor(Func<JsonValue, JsonRpcException, JsonRpcException> exceptionFilter)
        {
            filterException = exceptionFilter;
        }

        internal void SetPreProcessor(PreProcessHandler preProcessHandler)
        {
            m_preProcessHandler = preProcessHandler;
        }

        /// <summary>
        /// JBus Session information
        /// </summary>
        public partial class JBusSessionInfo : JsonRpcService
        {
            private Handler m_handler;

            /// <summary>
            /// RPC method that returns API related information.
            /// </summary>
            /// <returns></returns>
            [JsonRpcMethod("", "")]
            public string getAPIVersion()
            {
                return "2.1";
            }

            /// <summary>
            /// RPC method that returns the list of registered methods with their arguments.
            /// </summary>
            /// <returns></returns>
            [JsonRpcMethod("", "")]
            public string getAPIs()
            {
                List<KeyValuePair<string, Delegate>> pairs = m_handler.Handlers.ToList();
                // The list is sorted so the output order does not depend on dictionary order;
                // string.CompareTo uses the current culture.
                pairs.Sort((a, b) => a.Key.CompareTo(b.Key));

                JsonValue ret_json = new JsonValue(json_t.Object);
                foreach (var p in pairs)
                {
                    string class_name = "";
                    string method_name = "";
                    // Only keys with exactly one dot are split. "Math.add" goes to
                    // {"Math":{"add":[...]}}, while "add" or "a.b.c" goes under the "" class with
                    // the full key as the method name.
                    if (p.Key.Split('.').Length == 2)
                    {
                        class_name = p.Key.Split('.')[0];
                        method_name = p.Key.Split('.')[1];
                    }
                    else
                    {
                        method_name = p.Key;
                    }

                    if (!ret_json.ContainsKey(class_name))
                        ret_json.Add(class_name, new JsonValue(json_t.Object));

                    JsonValue parameters = new JsonValue(json_t.Array);
                    var param_infos = p.Value.GetMethodInfo().GetParameters().Select(i => i.ParameterType);
                    // The first parameter is skipped, matching how JCall lines up arguments; types
                    // are listed by their ToString, e.g. "System.Int32".
                    if (param_infos.Count() > 1)
                    {
                        foreach (var param in param_infos.Skip(1))
                        {
                            parameters.push_back(param.ToString());
                        }
                    }

                    ret_json[class_name].Add(method_name, parameters);
                }

                return ret_json.stringify(false);
            }


            /// <summary>
            /// RPC method that returns the list of registered method paths.
            /// </summary>
            /// <returns></returns>
            [JsonRpcMethod("", "")]
            public string getFunctions()
            {
                List<KeyValuePair<string, Delegate>> pairs = m_handler.Handlers.ToList();
                pairs.Sort((a, b) => a.Key.CompareTo(b.Key));

                JsonValue ret_json = new JsonValue(json_t.Array);
                foreach (var p in pairs)
                {
                    ret_json.push_back(p.Key);
                }

                return ret_json.stringify(false);
            }

            /// <summary>
            /// RPC method that returns the list of registered namespaces.
            /// </summary>
            /// <returns></returns>
            [JsonRpcMethod("", "")]
            public string getNamespaces()
            {
                List<KeyValuePair<string, Delegate>> pairs = m_handler.Handlers.ToList();
                pairs.Sort((a, b) => a.Key.CompareTo(b.Key));

                JsonValue ret_json = new JsonValue(json_t.Array);
                foreach (var p in pairs)
                {
                    string[] names = p.Key.Split('.');
                    // Only keys with exactly one dot give a namespace, and each name is listed
                    // once even when several methods share it.
                    if (names.Length == 2)
                    {
                        string c_name = names[0];
                        if (!ret_json.Exists(c_name))
                            ret_json.push_back(c_name);
                    }
                }

                return ret_json.stringify(false);
            }

            /// <summary>
            /// RPC method that returns the list of registered method instances.
            /// </summary>
            /// <returns></returns>
            [JsonRpcMethod("", "")]
            public string getInstances()
            {
                List<KeyValuePair<string, JsonRpcService>> pairs = m_handler.Classes.ToList();
                pairs.Sort((a, b) => a.Key.CompareTo(b.Key));

                JsonValue ret_json = new JsonValue(json_t.Array);
                foreach (var p in pairs)
                {
                    if (!ret_json.Exists(p.Key))
                        ret_json.push_back(p.Key);
                }

                return ret_json.stringify(false);
            }
        }
    }
}
