// Stand-in for Microsoft.Samples.Printing.PrinterExtension, the managed printer-extension library,
// which no registry serves: the event arguments and context the print system hands an extension.
using System;
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace Microsoft.Samples.Printing.PrinterExtension
{
    public class PrinterExtensionContext
    {
        public IPrinterQueue Queue { get; set; }
        public IPrintSchemaTicket Ticket { get; set; }
        public IPrinterPropertyBag DriverProperties { get; set; }
        public IPrinterPropertyBag UserProperties { get; set; }
    }

    public class PrinterExtensionEventArgs : PrinterExtensionContext
    {
        public PrinterExtensionRequest Request { get; set; }
        public IntPtr WindowParent { get; set; }
        public Guid ReasonId { get; set; }
    }

    /// <summary>
    /// The print system's request behind an event: it ends completed or cancelled.
    /// </summary>
    public class PrinterExtensionRequest
    {
        public bool Completed { get; private set; }
        public int CancelStatus { get; private set; }
        public string CancelMessage { get; private set; }

        public void Cancel(int a_status, string a_message)
        {
            CancelStatus = a_status;
            CancelMessage = a_message;
        }

        public void Complete()
        {
            Completed = true;
        }
    }
}

namespace Microsoft.Samples.Printing.PrinterExtension
{
    /// <summary>
    /// Why the print system started the extension.
    /// </summary>
    public static class PrinterExtensionReason
    {
        public static readonly Guid PrintPreferences = new Guid("EC8F261F-267C-469F-B5D6-3933023C29CC");
    }

    /// <summary>
    /// Delivers the print system's driver events for one driver between EnableEvents and
    /// DisableEvents; no print system runs here, so none arrives.
    /// </summary>
    public class PrinterExtensionManager
    {
        public event EventHandler<PrinterExtensionEventArgs> OnDriverEvent;

        public Guid? EnabledDriver { get; private set; }

        public void EnableEvents(Guid a_printerDriverId)
        {
            EnabledDriver = a_printerDriverId;
        }

        public void DisableEvents()
        {
            EnabledDriver = null;
        }
    }
}
