/*
 * Edits a print ticket through the session's JSON-RPC handler, using the fixture's capability and
 * ticket documents. Each test takes a fresh session id, runs PrinterFixture.Init and then fetches
 * that session's Handler, so edits from one test never reach another's. Tests that edit or expect
 * errors call PRINTTICKET.updateCapability first. Simple calls go through JCall, which returns
 * only the result. Call builds a whole request, so nested parameters and the error object can be
 * checked. The last two tests follow extra settings from the resolver into the committed ticket
 * XML, and check which services initDSDK registers with and without a printer context.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using BiDiPrinterSdk;
using FW5SDK;
using JBusType;
using MELLATEC;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using RenneRa;
using Xunit;

namespace Systems.Tests
{
    public class PrintTicketTests
    {
        /// <summary>
        /// a_params must already be JSON text for the params array, and a_method is pasted in
        /// unescaped, so it must not contain quotes; the full response comes back so callers can
        /// read either result or error.
        /// </summary>
        static JsonValue Call(Handler a_h, string a_method, string a_params)
        {
            return a_h.Handle(JsonValue.parse("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"" + a_method + "\",\"params\":" + a_params + "}"));
        }

        [Fact]
        public async Task PrintTicketEditingThroughRpc()
        {
            string sid = Guid.NewGuid().ToString();
            await PrinterFixture.Init(sid, new UrlResolver(sid, "RESOLVER"), PrinterFixture.Args("Q-edit"));
            Handler h = Handler.GetSessionHandler(sid);

            Assert.True((bool)h.JCall("PRINTTICKET.updateCapability"));
            Assert.True((bool)h.JCall("PRINTTICKET.setSelectedOption", "psk:PageMediaSize", "psk:NorthAmericaLetter"));
            Assert.Equal("psk:NorthAmericaLetter", (string)h.JCall("PRINTTICKET.getSelectedOption", "psk:PageMediaSize"));
            // Options are matched by exact scored-property value: 215900 keeps Letter, then 210000
            // selects psk:ISOA4 because that is the capability option whose MediaSizeWidth is
            // 210000.
            Assert.True((bool)h.JCall("PRINTTICKET.setOptionByScoredProperty", "psk:PageMediaSize", "psk:MediaSizeWidth", "215900"));
            Assert.True((bool)h.JCall("PRINTTICKET.setOptionByScoredProperty", "psk:PageMediaSize", "psk:MediaSizeWidth", "210000"));
            Assert.Equal("psk:ISOA4", (string)h.JCall("PRINTTICKET.getSelectedOption", "psk:PageMediaSize"));

            // The nested feature is addressed by a path array from outer to inner feature, here
            // JobFinishing then Staple.
            Assert.Equal("true", Call(h, "PRINTTICKET.setSelectedOptionNested", "[[\"psk:JobFinishing\",\"ns:Staple\"],\"ns:Off\"]")["result"].stringify(false));
            // ns:Off has no ns:Count property, yet the later checks find ns:On selected with Count
            // 2, so setting a nested property moves the selection to the option that defines it.
            Assert.Equal("true", Call(h, "PRINTTICKET.setNestedPropertyValue", "[[\"psk:JobFinishing\",\"ns:Staple\"],\"ns:Count\",\"2\"]")["result"].stringify(false));
            Assert.True((bool)h.JCall("PRINTTICKET.setPropertyValue", "ns:Watermark", "ns:WatermarkText", "DRAFT"));
            Assert.True((bool)h.JCall("PRINTTICKET.setPropertyValue", "ns:Density", "ns:Level", "3"));
            Assert.True((bool)h.JCall("PRINTTICKET.setParameterValue", "ns:JobName", "report"));
            // JobCopiesAllDocuments has a ParameterDef typed xsd:integer, which the check on its
            // written value relies on; JobName has no definition and is written as plain text.
            Assert.True((bool)h.JCall("PRINTTICKET.setParameterValue", "psk:JobCopiesAllDocuments", "2"));
            // No extra setting has been stored in this session, so the extras read back as an
            // empty object.
            Assert.Equal("{}", (string)h.JCall("PRINTTICKET.getExtra"));

            // In the JSON form, attributes appear under "@name", element text under "#text", and
            // repeated elements become arrays while a single one stays an object.
            JsonValue pt = JsonValue.parse((string)h.JCall("PRINTTICKET.getPrintTicketJSON"))["psf:PrintTicket"];
            // The expected indexes place the fixture ticket's two features first (0 and 1), then
            // JobFinishing and Density at 2 and 3 in the order they were edited.
            JsonValue staple = pt["psf:Feature"][2]["psf:Feature"];
            Assert.Equal("ns:Staple", (string)staple["@name"]);
            Assert.Equal("ns:On", (string)staple["psf:Option"]["@name"]);
            Assert.Equal("2", (string)staple["psf:Option"]["psf:Property"]["psf:Value"]["#text"]);
            Assert.Equal("DRAFT", (string)pt["psf:Feature"][1]["psf:Option"]["psf:Property"]["psf:Value"]["#text"]);
            Assert.Equal("3", (string)pt["psf:Feature"][3]["psf:Property"]["psf:Value"]["#text"]);
            Assert.Equal("report", (string)pt["psf:ParameterInit"][0]["psf:Value"]["#text"]);
            Assert.Equal("2", (string)pt["psf:ParameterInit"][1]["psf:Value"]["#text"]);
            Assert.Contains("xsd:integer", pt["psf:ParameterInit"][1]["psf:Value"].stringify(false));

            // The ticket root here is empty, so finding DRAFT afterwards shows SetPropertyValue
            // adds the Watermark feature when the ticket lacks it.
            var bare = new PrintTicketHelper.PrintTicket(XElement.Parse(PrinterFixture.Capabilities), XElement.Parse("<psf:PrintTicket xmlns:psf=\"" + PrinterFixture.Psf + "\"/>"));
            bare.SetPropertyValue("ns:Watermark", "ns:WatermarkText", "DRAFT");
            Assert.Contains("DRAFT", bare.GetPrintTicketAsXNode().ToString());
        }

        /// <summary>
        /// Each case names a missing feature, option, scored value or property; every error message
        /// is compared verbatim, including its spacing.
        /// </summary>
        [Theory]
        [InlineData("PRINTTICKET.setSelectedOption", "[\"ns:Nothing\",\"x\"]", "Print ticket does not contain the feature ns:Nothing!")]
        [InlineData("PRINTTICKET.setSelectedOption", "[\"psk:PageMediaSize\",\"psk:None\"]", "PrintTicket capability document does not contain the optionpsk:None!")]
        [InlineData("PRINTTICKET.setOptionByScoredProperty", "[\"psk:PageMediaSize\",\"psk:MediaSizeWidth\",\"1\"]", "Print ticket does not contain the scored property psk:MediaSizeWidth and value 1!")]
        [InlineData("PRINTTICKET.setNestedPropertyValue", "[[\"psk:JobFinishing\",\"ns:Staple\"],\"ns:Nope\",\"1\"]", "PrintTicket capability document does not contain the property")]
        [InlineData("PRINTTICKET.getSelectedOption", "[\"psk:JobFinishing\"]", "Print ticket does not contain the feature psk:JobFinishing!")]
        public async Task MissingFeaturesAndOptionsAnswerTheTicketError(string a_method, string a_params, string a_message)
        {
            string sid = Guid.NewGuid().ToString();
            await PrinterFixture.Init(sid, new UrlResolver(sid, "RESOLVER"), PrinterFixture.Args("Q-err"));
            Handler h = Handler.GetSessionHandler(sid);
            h.JCall("PRINTTICKET.updateCapability");
            JsonValue error = Call(h, a_method, a_params)["error"];
            // Ticket errors come back as JSON-RPC code -32603, with the helper's message carried
            // in data.
            Assert.Equal(-32603, (int)error["code"]);
            Assert.Equal(a_message, (string)error["data"]);
        }

        [Fact]
        public async Task ExtraSettingsAreCommittedIntoTheTicket()
        {
            string sid = Guid.NewGuid().ToString();
            var resolver = new UrlResolver(sid, "RESOLVER");
            var args = PrinterFixture.Args("Q-extra");
            PrinterSdkService sdk = await PrinterFixture.Init(sid, resolver, args);

            Assert.Equal("", resolver.getResource("element://PrintTicket/color"));
            Assert.True(resolver.setResource("element://PrintTicket/color", "red"));
            Assert.Equal("red", resolver.getResource("element://PrintTicket/color"));
            // The ticket resolver built on the same helper returns the stored value as a stream,
            // so both paths share one store of extra settings.
            using (var reader = new StreamReader(await new AlviZoPrintTicketResolver(sdk.m_pthelper).resolvePrintTicket(new Uri("element://PrintTicket/color"), UrlResolver.ResolveOptions.ReadOnly)))
                Assert.Equal("red", reader.ReadToEnd());

            Handler.GetSessionHandler(sid).JCall("PRINTTICKET.updateCapability");
            // Commit writes into args.Ticket, and the count of exactly 1 shows that one commit
            // raises a single XML change.
            sdk.m_pthelper.Commit();
            var ticket = (PrintSchemaTicket)args.Ticket;
            Assert.Contains("__extra", ticket.Xml);
            Assert.Equal(1, ticket.XmlChangedCount);
            // The Completed handler is attached before Start so a completion cannot be missed, and
            // the wait is capped at 5000 ms.
            var validated = new TaskCompletionSource<int>();
            IPrintSchemaAsyncOperation validation = ticket.ValidateAsync();
            validation.Completed += (a_sender, a_e) => validated.SetResult(a_e.StatusHResult);
            validation.Start();
            Assert.Same(validated.Task, await Task.WhenAny(validated.Task, Task.Delay(5000)));
            Assert.Equal(PrintSchemaTicket.S_PT_NO_CONFLICT, await validated.Task);

            // A new helper reads the committed ticket with loadpt and then doload, and gets the
            // extra back from the "__extra" data written there.
            var reloaded = new PrintTicketHelper.PrintTicket(args.Ticket, sid);
            reloaded.loadpt();
            reloaded.doload();
            Assert.Equal("{\"color\":\"red\"}", reloaded.getExtra());
        }

        [Fact]
        public async Task DsdkInitJoinsTheServicesWithAndWithoutAPrinterContext()
        {
            string sid = Guid.NewGuid().ToString();
            var resolver = new UrlResolver(sid, "RESOLVER");
            await PrinterFixture.Init(sid, resolver, PrinterFixture.Args("Q-init"));
            Handler h = Handler.GetSessionHandler(sid);
            // With a printer context, the printer name comes from the event's queue.
            Assert.Equal("Q-init", (string)h.JCall("DRIVER.getPrinterName"));
            string namespaces = (string)h.JCall("getNamespaces");
            foreach (string ns in new[] { "DRIVER", "PRINTSPOOLER", "PRINTTICKET", "QPB", "RESOLVER" })
                Assert.Contains("\"" + ns + "\"", namespaces);
            Assert.Equal("", resolver.getResource("element://PrintTicket/none"));
            Assert.False(resolver.exists("pb://user/none"));

            string sid2 = Guid.NewGuid().ToString();
            AppConfig.set(NlsString.PrinterName_setting, "Configured");
            var resolver2 = new UrlResolver(sid2, "RESOLVER");
            await PrinterFixture.Init(sid2, resolver2, null);
            Assert.Equal("Configured", (string)Handler.GetSessionHandler(sid2).JCall("DRIVER.getPrinterName"));
            Assert.Equal("", resolver2.getResource("bidi:Printer.Status"));
            Assert.False(resolver2.exists("element://PrintTicket/none"));
        }
    }
}
