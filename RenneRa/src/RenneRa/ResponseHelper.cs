/*
 * Declares a delegate type that takes a JSON request and a context object and returns a
 * JsonRpcException.
 */
using JBusType;

[assembly: System.Reflection.AssemblyVersion("10.20.1229.36")]
[assembly: System.Reflection.AssemblyFileVersion("10.20.1229.36")]

namespace RenneRa
{
    public delegate JsonRpcException PreProcessHandler(JsonValue request, object context);
}
