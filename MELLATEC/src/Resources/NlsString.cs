/*
 * Holds string constants: JSON-RPC namespaces and a method name, URI schemes, the two encoded
 * forms of a space, and error and dialog texts.
 */
namespace MELLATEC
{
    /// <summary>
    /// Texts and the identifiers that the services and their callers share.
    /// </summary>
    public static class NlsString
    {
        public const string PrinterName_setting = "PrinterName";
        public const string DriverInfo_ns = "DRIVER";
        /// <summary>
        /// DriverInfo_ns and the method name joined by a dot, the "NS.method" form that
        /// JsonRpcService registers.
        /// </summary>
        public const string DriverInfo_getPrinterName = "DRIVER.getPrinterName";
        public const string PrintSpooler_ns = "PRINTSPOOLER";
        public const string PrintTicketRpcService_ns = "PRINTTICKET";
        public const string PrintTicket_scheme = "element";
        public const string BiDi_scheme = "bidi";
        /// <summary>
        /// The bidi scheme with its colon, for checking whether a URI starts with that scheme.
        /// </summary>
        public const string BiDi_schemePrefix = "bidi:";
        /// <summary>
        /// A space as percent-encoding writes it in a URL.
        /// </summary>
        public const string EncodedSpace = "%20";
        /// <summary>
        /// A space as form encoding (application/x-www-form-urlencoded) writes it.
        /// </summary>
        public const string FormEncodedSpace = "+";
        public const string Schema_tag = "Schema";
        public const string Invalid_parameter = "Invalid parameter.";
        public const string Out_of_memory = "Out of memory.";
        public const string BIdi_response_is_not_supported_by_this_driver = "BIdi response is not supported by this driver.";
        public const string Error_E_FAIL___No_native_and_Bidi_support_ = "Error E_FAIL: No native and Bidi support.";
        public const string BiDi_processing_is_still_pending__try_again_later_ = "BiDi processing is still pending, try again later.";
        /// <summary>
        /// Ends with a space so that an error code can be appended directly.
        /// </summary>
        public const string BidiQueryGenericError = "BiDi query failed with error ";
    }

    /// <summary>
    /// Titles and messages for dialogs shown to the user.
    /// </summary>
    public static class UIStrings
    {
        public const string INVALID_PRINT_TICKET_MSG = "The print ticket is not valid.";
        public const string INVALID_PRINT_TICKET_MSG_TITLE = "Invalid print ticket";
        public const string OPERATION_ABORTED = "Operation aborted.";
    }
}
