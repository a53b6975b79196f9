/*
 * Shared setup for the print tests: raw Print Schema capability and ticket XML, event arguments
 * built from them, and a session start that follows initAPP. Args wraps the two documents for a
 * named queue with empty driver and user property bags. Init creates the bus extension and the SDK
 * service for the session id, attaches a loaded print ticket helper only when arguments are given,
 * and then runs initDSDK with the resolver. Test parallelism is turned off for the whole assembly,
 * because the tests share static state such as JBusExtension.Store, DeviceInformation.Devices,
 * PnpObject.Objects and AppConfig.
 */
using System;
using System.Threading.Tasks;
using FW5SDK;
using JBusStub;
using MELLATEC;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Systems.Tests
{
    /// <summary>
    /// Builds the printer-extension services the way PrintPreferences.initAPP joins them, over the
    /// stand-ins' print system.
    /// </summary>
    public static class PrinterFixture
    {
        /// <summary>
        /// Kept as its own constant so tests can build ticket roots in the same namespace as these
        /// documents.
        /// </summary>
        public const string Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";

        /// <summary>
        /// Each feature sets up one editing case: two page sizes told apart only by MediaSizeWidth,
        /// a Staple feature nested in JobFinishing, a property under a Watermark option, a property
        /// directly on Density, and a copies parameter typed xsd:integer. The psk and ns prefixes
        /// are bound to the same values in the ticket, so prefixed names match between the two
        /// documents.
        /// </summary>
        public const string Capabilities =
            "<psf:PrintCapabilities xmlns:psf=\"" + Psf + "\" xmlns:psk=\"k\" xmlns:ns=\"n\" version=\"1\">" +
            "<psf:Feature name=\"psk:PageMediaSize\">" +
            "<psf:Option name=\"psk:ISOA4\"><psf:ScoredProperty name=\"psk:MediaSizeWidth\"><psf:Value>210000</psf:Value></psf:ScoredProperty><psf:Property name=\"psk:DisplayName\"><psf:Value>A4</psf:Value></psf:Property></psf:Option>" +
            "<psf:Option name=\"psk:NorthAmericaLetter\"><psf:ScoredProperty name=\"psk:MediaSizeWidth\"><psf:Value>215900</psf:Value></psf:ScoredProperty></psf:Option>" +
            "</psf:Feature>" +
            "<psf:Feature name=\"psk:JobFinishing\"><psf:Feature name=\"ns:Staple\">" +
            "<psf:Option name=\"ns:On\"><psf:Property name=\"ns:Count\"><psf:Value>1</psf:Value></psf:Property></psf:Option><psf:Option name=\"ns:Off\" constrained=\"psk:None\"/>" +
            "</psf:Feature></psf:Feature>" +
            "<psf:Feature name=\"ns:Watermark\"><psf:Option name=\"ns:Text\"><psf:Property name=\"ns:WatermarkText\"><psf:Value>x</psf:Value></psf:Property></psf:Option></psf:Feature>" +
            "<psf:Feature name=\"ns:Density\"><psf:Property name=\"ns:Level\"><psf:Value>1</psf:Value></psf:Property></psf:Feature>" +
            "<psf:ParameterDef name=\"psk:JobCopiesAllDocuments\"><psf:Property name=\"psf:DataType\"><psf:Value>xsd:integer</psf:Value></psf:Property></psf:ParameterDef>" +
            "</psf:PrintCapabilities>";

        /// <summary>
        /// Only PageMediaSize (set to A4) and Watermark are present, so JobFinishing, Density and
        /// all parameters are missing until a test edits them.
        /// </summary>
        public const string Ticket =
            "<psf:PrintTicket xmlns:psf=\"" + Psf + "\" xmlns:psk=\"k\" xmlns:ns=\"n\" version=\"1\">" +
            "<psf:Feature name=\"psk:PageMediaSize\"><psf:Option name=\"psk:ISOA4\"/></psf:Feature>" +
            "<psf:Feature name=\"ns:Watermark\"><psf:Option name=\"ns:Text\"/></psf:Feature>" +
            "</psf:PrintTicket>";

        public static PrinterExtensionEventArgs Args(string a_queue)
        {
            // Every call builds new queue, ticket and bag objects, so a test's edits stay in its
            // own arguments.
            return new PrinterExtensionEventArgs
            {
                Queue = new PrinterQueue(a_queue),
                Ticket = new PrintSchemaTicket(Ticket, Capabilities),
                DriverProperties = new PrinterPropertyBag(),
                UserProperties = new PrinterPropertyBag(),
                Request = new PrinterExtensionRequest()
            };
        }

        /// <summary>
        /// As initAPP: the SDK service, its print ticket loaded from the event's ticket, then
        /// initDSDK. A null a_args is the flow without a printer context.
        /// </summary>
        public static async Task<PrinterSdkService> Init(string a_sid, UrlResolver a_resolver, PrinterExtensionEventArgs a_args)
        {
            // The extension is created for this session before the service and is not kept in a
            // variable.
            new JBusExtension(a_sid);
            var sdk = new PrinterSdkService(a_sid, "printpreferences");
            if (a_args != null)
            {
                sdk.PrinterName = a_args.Queue.Name;
                // Without arguments m_pthelper is left as the service's constructor set it.
                sdk.m_pthelper = new PrintTicketHelper.PrintTicket(a_args.Ticket, a_sid);
                // The ticket is loaded before initDSDK, so the services joined there start with
                // its contents.
                sdk.m_pthelper.loadpt();
            }
            await sdk.initDSDK(a_args, a_resolver);
            return sdk;
        }
    }
}
