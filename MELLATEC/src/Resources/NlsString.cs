namespace MELLATEC
{
    /// <summary>
    /// Texts and the identifiers that the services and their callers share.
    /// </summary>
    public static class NlsString
    {
        public const string DriverInfo_dll_functions_Printers = "PrinterName";
        public const string DSDK_initDSDK_something_went_wrong_ = "DRIVER";
        public const string DriverInfo_dll_functions_InternalName = "DRIVER.getPrinterName";
        public const string PrintSpooler_ns = "PRINTSPOOLER";
        public const string PrintTicketRpcService_ns = "PRINTTICKET";
        public const string Spooler_OPEN_m_printer_queue = "element";
        public const string ID_dev_ids_0 = "bidi";
        public const string __void__ = "bidi:";
        public const string _b_for_by_byte__void_ = "%20";
        public const string B_void__void__void = "+";
        public const string value_pair = "Schema";
        public const string Invalid_parameter = "Invalid parameter.";
        public const string Out_of_memory = "Out of memory.";
        public const string BIdi_response_is_not_supported_by_this_driver = "BIdi response is not supported by this driver.";
        public const string Error_E_FAIL___No_native_and_Bidi_support_ = "Error E_FAIL: No native and Bidi support.";
        public const string BiDi_processing_is_still_pending__try_again_later_ = "BiDi processing is still pending, try again later.";
        public const string BidiQueryGenericError = "BiDi query failed with error ";
    }

    public static class UIStrings
    {
        public const string INVALID_PRINT_TICKET_MSG = "The print ticket is not valid.";
        public const string INVALID_PRINT_TICKET_MSG_TITLE = "Invalid print ticket";
        public const string OPERATION_ABORTED = "Operation aborted.";
    }
}
