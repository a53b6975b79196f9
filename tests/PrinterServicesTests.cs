using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BiDiPrinterSdk;
using FW5SDK;
using JBusStub;
using JBusType;
using MELLATEC;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using RenneRa;
using Windows.Devices.Enumeration;
using Windows.Devices.Enumeration.Pnp;
using Xunit;

namespace Systems.Tests
{
    public class PrinterServicesTests
    {
        /// <summary>
        /// One Printer.Status answer whose Summary schema holds Ready; it serves both as the
        /// queue's bidi answer and as the HTTP server's reply.
        /// </summary>
        const string Bidi = "<bidi:Get xmlns:bidi=\"http://schemas.microsoft.com/windows/2005/03/printing/bidi\"><Query schema=\"\\Printer.Status\"><Schema name=\"\\Printer.Status:Summary\"><BIDI_STRING>Ready</BIDI_STRING></Schema></Query></bidi:Get>";
        /// <summary>
        /// The network device below carries the upper-case form of this GUID and still matches, so
        /// the comparison ignores case.
        /// </summary>
        const string PrinterGuid = "{0ecef634-6ef0-472a-8085-5ad023ecbccd}";

        [Fact]
        public async Task PropertyBagsOnAPrinterContext()
        {
            string sid = Guid.NewGuid().ToString();
            var resolver = new UrlResolver(sid, "RESOLVER");
            var args = PrinterFixture.Args("Q-bags");
            args.DriverProperties.SetString("model", "M1");
            args.Queue.GetProperties().SetString("jobTemplate", "{\"media\":{\"size\":\"a4\"},\"copies\":2}");
            await PrinterFixture.Init(sid, resolver, args);

            Assert.True(resolver.setResource("pb://user/color", "blue"));
            // A user-bag key is stored with a leading "/", so "color" becomes "/color".
            Assert.Equal("blue", args.UserProperties.GetString("/color"));
            Assert.Equal("blue", resolver.getResource("pb://user/color"));
            Assert.Equal("M1", resolver.getResource("pb://driver/model"));
            Assert.True(resolver.setResource("pb://driver/model", "M2"));
            Assert.Equal("M2", resolver.getResource("pb://driver/model"));

            Assert.Equal("a4", resolver.getResource("pb://queue/jobTemplate/media/size"));
            Assert.Equal("2", resolver.getResource("pb://queue/jobTemplate/copies"));
            // A missing key in the JSON path reads as an empty string, not an error.
            Assert.Equal("", resolver.getResource("pb://queue/jobTemplate/none"));
            Assert.True(resolver.setResource("pb://queue/jobTemplate/media/size", "a3"));
            // Writing a nested path rewrites the stored JSON, and reading a middle path gives that
            // sub-object as compact JSON.
            Assert.Equal("{\"size\":\"a3\"}", resolver.getResource("pb://queue/jobTemplate/media"));
            Assert.False(resolver.exists("pb://other/x"));
        }

        [Fact]
        public async Task PropertyBagsWithoutAPrinterContext()
        {
            new JBusExtension(Handler.DefaultSessionId());
            // The user bag here is backed by a file in the shared store, which later writes
            // update.
            JBusExtension.Store.Files[@"\\pipe\print\user.property_bag"] = "{\"lang\":\"en\"}";
            // The media value equals each printer's name, so a read shows which printer is the
            // current context; only P-one has copies "1".
            foreach (string name in new[] { "P-one", "P-two", "id-1" })
            {
                var printer = new Printer();
                printer.System["copies"] = name == "P-one" ? "1" : "5";
                printer.Properties["jobTemplate"] = JsonValue.parse("{\"media\":\"" + name + "\"}");
                JBusExtension.Store.Printers[name] = printer;
            }
            string sid = Guid.NewGuid().ToString();
            var resolver = new UrlResolver(sid, "RESOLVER");
            // This setting picks P-one as the starting context, because no queue is given.
            AppConfig.set(NlsString.PrinterName_setting, "P-one");
            await PrinterFixture.Init(sid, resolver, null);
            Handler h = Handler.GetSessionHandler(sid);

            Assert.Equal("en", resolver.getResource("pb://user/lang"));
            Assert.True(resolver.setResource("pb://user/lang", "fr"));
            Assert.Equal("{\"lang\":\"fr\"}", JBusExtension.Store.Files[@"\\pipe\print\user.property_bag"]);
            Assert.True(resolver.setResource("pb://driver/model", "M3"));
            Assert.Equal("M3", resolver.getResource("pb://driver/model"));

            Assert.Equal("P-one", resolver.getResource("pb://queue/jobTemplate/media"));
            // The cups- prefix reads from the printer's System map rather than its Properties.
            Assert.Equal("1", resolver.getResource("pb://queue/cups-copies"));
            // JCall runs the method through reflection, so an exception from QPB.write arrives
            // wrapped in TargetInvocationException.
            Assert.Throws<System.Reflection.TargetInvocationException>(() => h.JCall("QPB.write"));

            Assert.True((bool)h.JCall("QPB.setPrinterContext", "P-two"));
            Assert.Equal("P-two", resolver.getResource("pb://queue/jobTemplate/media"));
            // "id-1" is stored under that key in the store, so the context can also be chosen by
            // id.
            Assert.True((bool)h.JCall("QPB.setPrinterContextById", "id-1"));
            Assert.Equal("id-1", resolver.getResource("pb://queue/jobTemplate/media"));
        }

        [Fact]
        public async Task BidiQueriesGoThroughTheQueue()
        {
            string sid = Guid.NewGuid().ToString();
            var resolver = new UrlResolver(sid, "RESOLVER");
            var args = PrinterFixture.Args("Q-bidi");
            var queue = (PrinterQueue)args.Queue;
            queue.BidiAnswers["Printer.Status"] = new PrinterQueueEventArgs { Response = Bidi, StatusHResult = 0 };
            queue.BidiAnswers["Printer.Bad"] = new PrinterQueueEventArgs { Response = "", StatusHResult = -2147024809 };
            // Answers are keyed by query name without the bidi: prefix; a failing StatusHResult is
            // turned into a message rather than returned as a response.
            queue.BidiAnswers["Printer.Later"] = new PrinterQueueEventArgs { Response = "", StatusHResult = 262145 };
            await PrinterFixture.Init(sid, resolver, args);

            var parser = new AlviZoBiDiResolver.BidiResponseParser();
            parser.loadXml(resolver.getResource("bidi:Printer.Status"));
            Assert.Equal("Ready", parser.getValuebyID("Summary"));
            Assert.Equal("Ready", parser.getFirstValue());
            // An ID with no matching schema returns a value that is not a string.
            Assert.IsNotType<string>(parser.getValuebyID("Nothing"));
            Assert.Equal(NlsString.Invalid_parameter, resolver.getResource("bidi:Printer.Bad"));
            Assert.Equal(NlsString.BiDi_processing_is_still_pending__try_again_later_, resolver.getResource("bidi:Printer.Later"));
            // An unregistered query gets the generic error text with the status code appended.
            Assert.Equal(NlsString.BidiQueryGenericError + "-2147024846", resolver.getResource("bidi:Printer.Unknown"));
            // Twelve reads run at once and alternate Bad and Later (i=0 Bad, i=1 Later), and each
            // must get the message for its own query, so concurrent queries keep their answers
            // apart.
            string[] answers = await Task.WhenAll(Enumerable.Range(0, 12).Select(i => Task.Run(() => resolver.getResource(i % 2 == 0 ? "bidi:Printer.Bad" : "bidi:Printer.Later"))));
            for (int i = 0; i < answers.Length; i++)
                Assert.Equal(i % 2 == 0 ? NlsString.Invalid_parameter : NlsString.BiDi_processing_is_still_pending__try_again_later_, answers[i]);
        }

        [Fact]
        public async Task BidiOverHttpPostsToThePresentationUrl()
        {
            // Binding to port 0 lets the system choose a free port; the probe is then stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/bidi/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            string body = null;
            // The server handles exactly one request, records its body, and replies with the Bidi
            // XML.
            Task serve = Task.Run(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(Bidi);
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            });
            // The lock guards the shared static device list; this entry links the queue name
            // Q-http to the presentation URL that GetMfpURL returns.
            lock (DeviceInformation.Devices)
                DeviceInformation.Devices.Add(new DeviceInformation("http-dev", new Dictionary<string, object> { { "System.Devices.Aep.PrinterName", "Q-http" }, { "System.Devices.PresentationUrl", url } }));
            try
            {
                string sid = Guid.NewGuid().ToString();
                var resolver = new UrlResolver(sid, "RESOLVER");
                PrinterSdkService sdk = await PrinterFixture.Init(sid, resolver, PrinterFixture.Args("Q-http"));
                Assert.Equal(url, sdk.GetMfpURL("Q-http"));

                var parser = new AlviZoBidiHttpResolver.AlviZoBidiHttpParser();
                parser.loadXml(resolver.getResource("fwebbidi://printer/Printer.Status"));
                // Awaiting the server task ensures the recorded body is complete before it is
                // checked.
                await serve;
                // The body is form-encoded, with %2C standing for the comma between the two
                // correlation IDs.
                Assert.Equal("method=GET&url=Printer.Status&correlationID=00JU09761K2%2C00JU09761K2", body);
                Assert.Equal("Ready", parser.getValuebyID("Summary"));
            }
            finally
            {
                // Closing the listener and removing the device keeps later tests from seeing this
                // printer.
                listener.Close();
                lock (DeviceInformation.Devices)
                    DeviceInformation.Devices.RemoveAll(d => d.Id == "http-dev");
            }
        }

        /// <summary>
        /// Builds a printer interface entry with the id, display name, printer name and an IP port
        /// name the service tests read back.
        /// </summary>
        static DeviceInformation Printer(string a_id, string a_name)
        {
            return new DeviceInformation(a_id, new Dictionary<string, object>
            {
                { "System.Devices.InterfaceClassGuid", PrinterGuid },
                { "{783C557D-00A5-48F2-85F0-7027B78A5AAD} 2", a_id },
                { "System.ItemNameDisplay", a_name },
                { "System.Devices.Aep.PrinterName", a_name },
                { "System.DeviceInterface.PrinterPortName", "IP_127.0.0.1" }
            });
        }

        /// <summary>
        /// Builds a device container whose state list holds one string, such as the Offline or
        /// OnLine value the tests pass.
        /// </summary>
        static PnpObject Container(string a_id, string a_state)
        {
            return new PnpObject(PnpObjectType.DeviceContainer, a_id, new Dictionary<string, object> { { "{1394B4FE-27EE-4A42-A52B-31B2D1D181A5} 2", new[] { a_state } } });
        }

        [Fact]
        public async Task DevicesListSupportedPrintersPortsAndNetworkState()
        {
            var helper = new DeviceAppHelper();
            try
            {
                DeviceInformation.Devices.Add(Printer("d1", "Model X"));
                PnpObject.Objects.Add(Container("d1", "System.Devices.Printer.Offline"));
                AppConfig.set("ChecklanguageCode", "Model X");
                // d1's container is offline, and d1 is listed only while ChecklanguageCode equals
                // its name; with Other the list is empty.
                Assert.Equal("[\"Model X\"]", await helper.GetAllSupportedPrinters());
                AppConfig.set("ChecklanguageCode", "Other");
                Assert.Equal("[]", await helper.GetAllSupportedPrinters());

                DeviceInformation.Devices.Add(Printer("d2", "Office"));
                PnpObject.Objects.Add(Container("d2", "System.Devices.Printer.OnLine"));
                // d2's container is online, and Office is listed while ChecklanguageCode is still
                // Other.
                Assert.Equal("[\"Office\"]", await helper.GetAllSupportedPrinters());
                var bag = new PrinterPropertyBag();
                // The overload that takes a bag returns true and stores the same list under
                // "pnstr".
                Assert.True(await helper.GetAllSupportedPrinters(bag));
                Assert.Equal("[\"Office\"]", bag.GetString("pnstr"));

                Assert.Equal("IP_127.0.0.1", await helper.GetPrinterPortName("Office"));
                // An unknown printer name gives an empty port name.
                Assert.Equal("", await helper.GetPrinterPortName("Missing"));
                // Network state comes from a Device PnP object with the matching interface GUID
                // and name; Model X has none, so it reads false.
                PnpObject.Objects.Add(new PnpObject(PnpObjectType.Device, "n1", new Dictionary<string, object> { { "System.Devices.InterfaceClassGuid", PrinterGuid.ToUpper() }, { "System.ItemNameDisplay", "Office" }, { "System.Devices.Aep.IsNetworkDevice", true } }));
                Assert.True(await helper.IsNetworkPrinter("Office"));
                Assert.False(await helper.IsNetworkPrinter("Model X"));

                string sid = Guid.NewGuid().ToString();
                // DSDK.GetPrinters answers here even though initDSDK never ran; the service was
                // only constructed under the name DSDK.
                var sdk = new PrinterSdkService(sid, "DSDK");
                Assert.Equal("[\"Office\"]", (string)Handler.GetSessionHandler(sid).JCall("DSDK.GetPrinters"));
                // Office has no presentation URL among its device properties, so the MFP URL is
                // empty.
                Assert.Equal("", (string)Handler.GetSessionHandler(sid).JCall("DSDK.GetMfpURL", "Office"));
            }
            finally
            {
                // Clearing both static lists removes every device added above, even when an
                // assertion fails partway.
                DeviceInformation.Devices.Clear();
                PnpObject.Objects.Clear();
            }
        }

        [Fact]
        public async Task SpoolerServiceAnswersWhatRunsHere()
        {
            string sid = Guid.NewGuid().ToString();
            await PrinterFixture.Init(sid, new UrlResolver(sid, "RESOLVER"), PrinterFixture.Args("Q-spool"));
            Handler h = Handler.GetSessionHandler(sid);
            // IPv4 and IPv6 loopback literals come back unchanged.
            Assert.Equal("127.0.0.1", (string)h.JCall("PRINTSPOOLER.getPortIPAddress", "127.0.0.1"));
            Assert.Equal("::1", (string)h.JCall("PRINTSPOOLER.getPortIPAddress", "::1"));
            JsonValue res = h.Handle(JsonValue.parse("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"PRINTSPOOLER.getPortType\",\"params\":[\"\"]}"));
            // An empty port name yields -32000, a different code from the -32603 that ticket
            // errors use.
            Assert.Equal(-32000, (int)res["error"]["code"]);
            // Deleting a custom paper size returns string-table entry 606 as its result rather
            // than throwing.
            Assert.Equal(LocalizedText.StringTable.Get(606), (string)h.JCall("PRINTSPOOLER.DeleteCustomPaperSize", "A"));
        }
    }
}
