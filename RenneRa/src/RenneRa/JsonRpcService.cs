using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace RenneRa
{
    /// <summary>
    /// Base of every service: registers its [JsonRpcMethod] methods, public and private, in the
    /// session's handler as "NS.method", or "method" when the namespace is empty.
    /// </summary>
    public class JsonRpcService
    {
        private string m_sessionId;
        private string m_ns;

        public JsonRpcService(string a_sessionId = "", string a_ns = "", bool a_register = true, bool a_instanceable = false)
        {
            m_sessionId = a_sessionId;
            m_ns = a_ns;
            Handler l_handler = Handler.GetSessionHandler(a_sessionId);

            if (a_instanceable)
                l_handler.RegisterInstance(a_ns, this);

            if (!a_register)
                return;

            foreach (MethodInfo l_method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (JsonRpcMethodAttribute l_attr in l_method.GetCustomAttributes(typeof(JsonRpcMethodAttribute), false))
                {
                    string l_name = l_attr.JsonMethodName != "" ? l_attr.JsonMethodName : l_method.Name;
                    string l_ns = l_attr.JsonMethodNamespace != "" ? l_attr.JsonMethodNamespace : a_ns;
                    l_handler.Register(l_ns == "" ? l_name : l_ns + "." + l_name, CreateDelegate(l_method));
                }
            }
        }

        /// <summary>
        /// A compiled lambda over this instance: its method carries a leading closure parameter,
        /// which Handler.JCall skips when it lines up the arguments.
        /// </summary>
        private Delegate CreateDelegate(MethodInfo a_method)
        {
            ParameterExpression[] l_params = a_method.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            return Expression.Lambda(Expression.Call(Expression.Constant(this), a_method, l_params), l_params).Compile();
        }

        /// <summary>
        /// Creates another instance of this service under a_instanceName, built with the session id,
        /// the instance name and a_params.
        /// </summary>
        public virtual void CreateInstanceOf(string a_instanceName, params object[] a_params)
        {
            try
            {
                Activator.CreateInstance(GetType(), new object[] { m_sessionId, a_instanceName }.Concat(a_params).ToArray());
            }
            catch (Exception l_err)
            {
                throw new JsonRpcException(-32000, "Cannot create an instance of " + m_ns, l_err.Message);
            }
        }
    }
}
