/*
 * Exposes the printer queue name as a JSON-RPC method under a namespace that defaults to "DRIVER".
 * Each constructor stores only one of two sources. getPrinterName reads the extension context's
 * queue name when a context was stored, and otherwise reads the SDK service's printer name.
 */
using System.Collections.Generic;
using RenneRa;
using MELLATEC;

namespace BiDiPrinterSdk
{
    public class DriverInfo : JsonRpcService
    {
        PrinterSdkService m_DSDK;
        Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionContext m_PrinterExtensionContext;
        
        public DriverInfo (string a_sessionId, PrinterSdkService a_dsdk, string a_ns = "DRIVER") : base(a_sessionId, a_ns, true, false)
		{
            m_DSDK = a_dsdk;
        }

        public DriverInfo (string a_sessionId, Microsoft.Samples.Printing.PrinterExtension.PrinterExtensionContext a_context, string a_ns = "DRIVER") : base(a_sessionId, a_ns, true, false)
		{
            m_PrinterExtensionContext = a_context;
        }

        // キューの名前
        [JsonRpcMethod("", "")]
        public string getPrinterName ()
        {
            if ( m_PrinterExtensionContext != null ) {
                return m_PrinterExtensionContext.Queue.Name;
            } else {
                return m_DSDK.PrinterName;
            }
        }
    }
}
