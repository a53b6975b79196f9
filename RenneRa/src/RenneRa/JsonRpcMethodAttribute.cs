/*
 * Tags a method, possibly several times, with a name string and a namespace string that reflection
 * code can read back. Both are fixed at construction and default to empty, and overrides do not
 * inherit the tags.
 */
using System;

namespace RenneRa
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class JsonRpcMethodAttribute : Attribute
    {
        readonly string methodName;
        readonly string methodNamespace;

        // This is a positional argument
        public JsonRpcMethodAttribute(string jsonMethodName = "",
                                      string jsonMethodNamespace = "")
        {
            methodName = jsonMethodName;
            methodNamespace = jsonMethodNamespace;
        }

        public string JsonMethodName
        {
            get { return methodName; }
        }

        public string JsonMethodNamespace
        {
            get { return methodNamespace; }
        }
    }
}
