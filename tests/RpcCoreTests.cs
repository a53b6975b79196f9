/*
 * Tests for the JSON-RPC core. A small annotated service is built for a fresh session id and then
 * reached in several ways: through the session handler's direct and async calls, raw request
 * handling, introspection calls, a module loader and a bus bridge. Each test except the bridge
 * test uses its own Guid session, so registrations from one test never meet those of another.
 * Building the service is the only setup the tests do before calling its namespace, and they never
 * keep the object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JBusType;
using RenneRa;
using Xunit;

namespace Systems.Tests
{
    /// <summary>
    /// Service under test, covering a plain sum, a renamed private method, two kinds of thrown
    /// error and a JSON passthrough; callers address each method as namespace dot method name.
    /// </summary>
    public class CalcService : JsonRpcService
    {
        public CalcService(string a_sessionId, string a_ns) : base(a_sessionId, a_ns, true, true) { }

        [JsonRpcMethod]
        public int add(int a, int b) { return a + b; }

        /// <summary>
        /// The tests call this as greet, so the attribute's first argument sets the exposed name,
        /// and being private does not stop the method from being reached.
        /// </summary>
        [JsonRpcMethod("greet", "")]
        private string hello(string a_name) { return "hello " + a_name; }

        [JsonRpcMethod]
        public string fail(int a_code)
        {
            // A nonzero code comes back as the response's error.code, for example -32010; the
            // plain exception is expected to surface as -32603 instead.
            if (a_code != 0)
                throw new JsonRpcException(a_code, "own failure", null);
            throw new InvalidOperationException("broken");
        }

        [JsonRpcMethod]
        public JsonValue echo(JsonValue a_value) { return a_value; }
    }

    /// <summary>
    /// The loader test registers this class by the attribute's name, CalcModule.
    /// </summary>
    [Net45Module("CalcModule")]
    public class CalcModule : CalcService
    {
        public CalcModule(string a_sessionId, string a_ns) : base(a_sessionId, a_ns) { }
    }

    public class RpcCoreTests
    {
        /// <summary>
        /// Parses the raw request text and returns the handler's full response object, including
        /// jsonrpc and id.
        /// </summary>
        static JsonValue Handle(Handler a_handler, string a_request)
        {
            return a_handler.Handle(JsonValue.parse(a_request));
        }

        [Fact]
        public async Task ServiceMethodsAnswerThroughJCallJCallAsyncAndHandle()
        {
            string sid = Guid.NewGuid().ToString();
            // The object is discarded; construction alone is expected to register CALC with the
            // session handler.
            new CalcService(sid, "CALC");
            Handler h = Handler.GetSessionHandler(sid);

            Assert.Equal(5, (int)h.JCall("CALC.add", 2, 3));
            Assert.Equal("hello bob", (string)h.JCall("CALC.greet", "bob"));
            Assert.Equal(9, (int)await h.JCallAsync("CALC.add", 4, 5));

            JsonValue ok = Handle(h, "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"CALC.add\",\"params\":[20,22]}");
            // The response repeats id 7 and holds 20 + 22 = 42 as its result.
            Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":7,\"result\":42}", ok.stringify(false));
            Assert.Equal("{\"a\":[1,\"x\"]}", ((JsonValue)h.JCall("CALC.echo", JsonValue.parse("{\"a\":[1,\"x\"]}"))).stringify(false));
            Assert.Equal("p", new ArgumentNullException("p").GetPropertyValue("ParamName"));

            // Logging is raised only around the null-argument call and set back to Disabled in
            // finally, even on failure; a null name gives "hello " because string concatenation
            // treats null as empty.
            FWLogger.Logger.Level = FWLogger.LogLevel.Info;
            try
            {
                Assert.Equal("hello ", (string)h.JCall("CALC.greet", new object[] { null }));
            }
            finally
            {
                FWLogger.Logger.Level = FWLogger.LogLevel.Disabled;
            }
        }

        /// <summary>
        /// The expected codes follow JSON-RPC 2.0: an unknown method gives -32601, too many or too
        /// few arguments give -32602, a service's own code passes through unchanged, and other
        /// exceptions, including an unconvertible argument, give -32603.
        /// </summary>
        [Theory]
        [InlineData("\"CALC.nothing\",\"params\":[]", -32601)]
        [InlineData("\"CALC.add\",\"params\":[1,2,3]", -32602)]
        [InlineData("\"CALC.add\",\"params\":[1]", -32602)]
        [InlineData("\"CALC.fail\",\"params\":[-32010]", -32010)]
        [InlineData("\"CALC.fail\",\"params\":[0]", -32603)]
        [InlineData("\"CALC.add\",\"params\":[\"x\",1]", -32603)]
        public void HandleAnswersErrorCodes(string a_body, int a_code)
        {
            string sid = Guid.NewGuid().ToString();
            new CalcService(sid, "CALC");
            JsonValue res = Handle(Handler.GetSessionHandler(sid), "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":" + a_body + "}");
            Assert.Equal(a_code, (int)res["error"]["code"]);
            // Error responses still carry a result member, and its value is JSON null.
            Assert.Equal(json_t.Null, res["result"].getType());
        }

        [Fact]
        public void SessionIntrospectionAndInstances()
        {
            string sid = Guid.NewGuid().ToString();
            new CalcService(sid, "CALC");
            Handler h = Handler.GetSessionHandler(sid);

            Assert.Equal("2.1", (string)h.JCall("getAPIVersion"));
            // getAPIs returns JSON text that maps namespace to method to its parameter type names.
            Assert.Equal("[\"System.Int32\",\"System.Int32\"]", JsonValue.parse((string)h.JCall("getAPIs"))["CALC"]["add"].stringify(false));
            Assert.Contains("\"CALC.greet\"", (string)h.JCall("getFunctions"));
            Assert.Equal("[\"CALC\"]", (string)h.JCall("getNamespaces"));

            // The first instance of CALC is named CALC_0_ and answers calls like the base
            // namespace; an unknown namespace comes back unchanged.
            Assert.Equal("CALC_0_", h.CreateInstanceOf("CALC"));
            Assert.Equal(3, (int)h.JCall("CALC_0_.add", 1, 2));
            Assert.Equal("[\"CALC\",\"CALC_0_\"]", (string)h.JCall("getInstances"));
            Assert.Equal("NONE", h.CreateInstanceOf("NONE"));
        }

        [Fact]
        public void ModuleLoaderRegistersLoadedModules()
        {
            string sid = Guid.NewGuid().ToString();
            ModuleLoader loader = ModuleLoader.GetInstance();
            Assert.True(loader.LoadLibrary(typeof(CalcModule).Assembly.Location));
            Assert.False(loader.LoadLibrary("/no/such/library.dll"));

            Assert.True(loader.register("CalcModule", sid, "MOD"));
            Assert.Equal(7, (int)Handler.GetSessionHandler(sid).JCall("MOD.add", 3, 4));
            // The two-argument overload with 1 is expected to fail, as is an unknown module name.
            Assert.False(loader.register("CalcModule", 1));
            Assert.False(loader.register("Unknown", sid, "X"));
        }

        [Fact]
        public void JBusBridgeCallsCommandsPositionally()
        {
            // A fixed session id is shared by the service and the bridge; the bridge passes its
            // JSON list as positional arguments, so JSON(5) reaches echo and converts back to 5.
            new CalcService("XXXX", "BUS");
            var bridge = new JBusCore.JBusBridge("XXXX");
            Assert.Equal("hello ann", (string)bridge.JCall("BUS.greet", new List<JSON>() { "ann" }));
            Assert.Equal(5, (int)bridge.JCall("BUS.echo", new List<JSON>() { new JSON(5) }));

            // The parameterless bridge is expected to use the default session id.
            new CalcService(Handler.DefaultSessionId(), "DEF");
            Assert.Equal("hello cy", (string)new JBusCore.JBusBridge().JCall("DEF.greet", new List<JSON>() { "cy" }));
        }
    }
}
