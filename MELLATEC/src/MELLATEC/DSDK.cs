/*
 * Exposes printer functions over JSON-RPC and registers URL schemes that turn print ticket and
 * BiDi requests into streams. PrinterSdkService reads the printer name from app settings when
 * built, and initDSDK must then run once to create the driver info object and the spooler and to
 * add every scheme to the resolver. A request on a BiDi scheme becomes a BidiQueryStream, which
 * sends the query to the printer queue and waits for the matching response event. Queries on the
 * same queue are serialized through a shared semaphore table, and the response text or a mapped
 * error message ends up as UTF-8 bytes in the stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using FW5SDK;
using RenneRa;
using BiDiPrinterSdk;
using System.IO;
using Microsoft.Win32;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace MELLATEC
{
    public class PrinterSdkService : JsonRpcService 
    {
        PrintSpooler m_spooler;
    
    public PrintTicketHelper.PrintTicket m_pthelper;
        AlviZoPrintTicketResolver ptResolver;
        PrintTicketHelper.PrintTicketRpcService printTicketService;
        AlviZoBiDiResolver bidiResolver;
        string sessionId;
        Handler handler;
        UrlResolver m_resolver;
        /// <summary>
        /// Holds a reference to objects that initDSDK creates but does not otherwise keep, such as
        /// the DriverInfo instance, for the life of the service.
        /// </summary>
        List<object> m_listObjRef = new List<object>();

        public string PrinterName { get; set; }

        /// <summary>
        /// The printer name falls back to an empty string when the setting is absent, and that
        /// empty name is later passed to both the spooler and the presentation URL lookup.
        /// </summary>
        public PrinterSdkService(string a_sessionId = "", string a_ns = "DSDK")
            : base(a_sessionId, a_ns, true, false)
        {
            sessionId = a_sessionId;
            handler = Handler.GetSessionHandler(sessionId);
            if (AppConfig.exists(NlsString.PrinterName_setting))
            {
                this.PrinterName = (string) AppConfig.get(NlsString.PrinterName_setting);
            }
            else
            {
                this.PrinterName = "";
            }
        }

        /// <summary>
        /// m_pthelper must be assigned before this call if the print ticket path is wanted; when it
        /// is null, no print ticket scheme or print ticket RPC service is registered.
        /// </summary>
        public async Task initDSDK(PrinterExtensionEventArgs a_info, UrlResolver a_resolver)
        {
            m_resolver = a_resolver;
            m_listObjRef.Add(new DriverInfo(sessionId, this, NlsString.DriverInfo_ns));
            // The property bag scheme takes its printer name from a handler call on the session
            // rather than from PrinterName.
            a_resolver.AddScheme(new PropertyBagResolver(m_resolver, (string)handler.JCall(NlsString.DriverInfo_getPrinterName), a_info, sessionId));
            if (m_pthelper == null)
            {
                m_spooler = new PrintSpooler(this.PrinterName, sessionId, NlsString.PrintSpooler_ns);
            }
            else
            {
                // The helper is loaded before the spooler and the RPC service are built on top of
                // it.
                m_pthelper.doload();
                m_spooler = new PrintSpooler(m_pthelper, sessionId, NlsString.PrintSpooler_ns);

                printTicketService = new PrintTicketHelper.PrintTicketRpcService(m_pthelper, sessionId, NlsString.PrintTicketRpcService_ns);
                ptResolver = new AlviZoPrintTicketResolver(m_pthelper);
                a_resolver.AddScheme(NlsString.PrintTicket_scheme, ptResolver.resolvePrintTicket);
            }
            bidiResolver = new AlviZoBiDiResolver(a_info);
            a_resolver.AddScheme(NlsString.BiDi_scheme, bidiResolver.resolveBiDi);
            // The scheme name is the resolver's protocol name with "://" removed, and the device
            // lookup in GetMfpURL runs synchronously at this point, so initialization waits for
            // it.
            a_resolver.AddScheme(AlviZoBidiHttpResolver.protocolName().Replace("://", ""), new AlviZoBidiHttpResolver(GetMfpURL(this.PrinterName)).resolveBiDi);
        }

        [JsonRpcMethodAttribute] 
        public string GetPrinters()
        {
            // Reading Result blocks the calling thread until the printer list is ready.
            return Task.Run(() => new DeviceAppHelper().GetAllSupportedPrinters()).Result;
        }

        /// <summary>
        /// The printer's presentation URL from its device properties; empty when it has none.
        /// </summary>
        [JsonRpcMethodAttribute] 
        public string GetMfpURL(string name)
        {
            const string DEVINFOID_PRESENTATIONURL = "System.Devices.PresentationUrl";
            // The printer name is placed verbatim inside the quoted filter value, and only the
            // presentation URL property is requested.
            var devices = Task.Run(async () => await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                "System.Devices.Aep.PrinterName:=\"" + name + "\"", new[] { DEVINFOID_PRESENTATIONURL })).Result;
            object url;
            // Only the first matching device is used; a missing or non-string property gives the
            // empty result.
            if (devices.Count > 0 && devices[0].Properties.TryGetValue(DEVINFOID_PRESENTATIONURL, out url) && url is string)
            {
                return (string)url;
            }
            return "";
        }
    }

    public class AlviZoBiDiResolver
    {
        PrinterExtensionEventArgs _printerContext;
        public AlviZoBiDiResolver(PrinterExtensionEventArgs a_printerContext)
        {
            _printerContext = a_printerContext;
        }

        /// <summary>
        /// The scheme prefix and both encodings of a space are each replaced with a plain space to
        /// build the query text passed to the queue.
        /// </summary>
        public async Task<Stream> resolveBiDi(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            string bidiResponse;
            string queryString = a_uri.AbsoluteUri.Replace(NlsString.BiDi_schemePrefix," ");
            queryString = queryString.Replace(NlsString.EncodedSpace, " ");
            queryString = queryString.Replace(NlsString.FormEncodedSpace, " ");
            if (_printerContext != null)
            {
                // ExecuteAsync fills the stream and rewinds it, so the caller reads from the
                // start.
                var s = new BidiQueryStream(_printerContext.Queue, queryString, a_opt);
                await s.ExecuteAsync();
                return s;
            }
            else
            {
                bidiResponse = "";
                MemoryStream bidiResponseStream = new MemoryStream();
                // The writer is flushed but not disposed, since disposing it would also close the
                // returned stream.
                StreamWriter sw = new StreamWriter(bidiResponseStream);
                sw.Write(bidiResponse);
                sw.Flush();
                bidiResponseStream.Position = 0;
                return bidiResponseStream;
            }
        }

        /// <summary>
        /// Parses a BiDi XML response; loadXml must be called before either lookup method, or they
        /// search an empty document.
        /// </summary>
        public sealed class BidiResponseParser
        {
            Windows.Data.Xml.Dom.XmlDocument doc;
            public BidiResponseParser()
            {
                doc = new Windows.Data.Xml.Dom.XmlDocument();
            }

            /// <summary>
            /// Returns the text under the first schema element that has at least one attribute, or
            /// an empty string when none has one.
            /// </summary>
            public string getFirstValue()
            {
                var schemas = doc.GetElementsByTagName(NlsString.Schema_tag);
                foreach (var oneNode in schemas)
                {
                    foreach (var attribute in oneNode.Attributes)
                    {
                        return oneNode.FirstChild.FirstChild.NodeValue as string;
                    }
                }
                return "";
            }
        
            public Object getValuebyID (String id)
            {
                return getValuebyID(doc, id);
            }

            /// <summary>
            /// A match is any attribute value that contains id as a substring, so a short id can
            /// match a longer path; when nothing matches, a new plain Object is returned instead of
            /// null.
            /// </summary>
            internal static Object getValuebyID (Windows.Data.Xml.Dom.XmlDocument doc, String id)
            {
                var schemas = doc.GetElementsByTagName(NlsString.Schema_tag);
                foreach (var oneNode in schemas)
                {
                    foreach (var attribute in oneNode.Attributes)
                    {
                        var attr = attribute.NodeValue as string;
                        if (attr.Contains(id))
                        {
                            return oneNode.FirstChild.FirstChild.NodeValue;
                        }
                    }
                }
                return new Object();
            }
            public void loadXml(String bidiResponse)
            {
                doc.LoadXml(bidiResponse);
            }
        }


        // Tempory class to wrap up the BIDI response
        class BidiQueryStream : MemoryStream
        {
            /// <summary>
            /// Milliseconds to wait for a response event, so ten seconds.
            /// </summary>
            const int ResponseTimeout = 10000;
            const int ERROR_TIMEOUT = -2147023436; // HRESULT_FROM_WIN32(ERROR_TIMEOUT)
            /// <summary>
            /// Static, so every stream on the same queue shares one semaphore; entries are created
            /// on first use and kept.
            /// </summary>
            static Dictionary<IPrinterQueue, SemaphoreSlim> queries = new Dictionary<IPrinterQueue, SemaphoreSlim>();
            IPrinterQueue queue;
            String responseValue;
            String queryString;
            public BidiQueryStream(IPrinterQueue queue, string queryString, UrlResolver.ResolveOptions ro)
            {
                this.queue = queue;
                this.queryString = queryString;
            }
            
            /// <summary>
            /// The response, or an error message in its place, is encoded as UTF-8 and the position
            /// reset to zero before returning.
            /// </summary>
            public async Task<bool> ExecuteAsync()
            {
                responseValue = await SendQueryAsync(queryString);

                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                Byte[] byteArray = encoding.GetBytes(this.responseValue);
                this.Write(byteArray, 0, byteArray.Length);
                this.Seek(0, SeekOrigin.Begin);
                return true;
            }
            /// <summary>
            /// Flush is overridden to do nothing.
            /// </summary>
            public override void Flush()
            {
            }
            public IAsyncOperation <string> SendQueryAsync(string queryString)
            {
                // AsyncInfo.Run provides the cancellation token used both for the semaphore wait
                // and for the response wait.
                return AsyncInfo.Run<String>(async (cancelationToken) =>
                {
                    AutoResetEvent waiting = new AutoResetEvent(false);
                    // A response does not name its query, so one query at a time is in flight
                    // on a queue, and its handler is detached once it is answered.
                    EventHandler<PrinterQueueEventArgs> responseReceived = (printerObj, queueArgs) =>
                    {
                        responseValue = getBidiResponse(queueArgs);
                        
                        waiting.Set();
                    };
                    SemaphoreSlim oneQuery;
                    lock (queries)
                    {
                        // The check and insert happen under one lock so two first queries on a
                        // queue cannot create two semaphores.
                        if (!queries.TryGetValue(queue, out oneQuery))
                            queries[queue] = oneQuery = new SemaphoreSlim(1);
                    }
                    // The wait sits outside the try, so a cancellation here skips the Release in
                    // the finally block, matching a semaphore that was never acquired.
                    await oneQuery.WaitAsync(cancelationToken);
                    try
                    {
                        // The handler is attached before the query is sent so that a fast response
                        // is not missed.
                        queue.OnBidiResponseReceived += responseReceived;
                        queue.SendBidiQuery(queryString);
                        // Blocks a thread-pool thread, not the caller, until the response event
                        // fires, the query is cancelled or no response came in time.
                        if (await Task.Run(() => WaitHandle.WaitAny(new WaitHandle[] { waiting, cancelationToken.WaitHandle }, ResponseTimeout)) != 0)
                        {
                            // WaitAny returns 0 for the response, 1 for cancellation and
                            // WaitTimeout for expiry; for example, a result of WaitTimeout with no
                            // cancellation leads to the timeout message, while a result of 1
                            // throws.
                            cancelationToken.ThrowIfCancellationRequested();
                            responseValue = handleHResultError(ERROR_TIMEOUT);
                        }
                    }
                    finally
                    {
                        // Detaching and releasing happen even after an exception, so the next
                        // query on this queue can proceed.
                        queue.OnBidiResponseReceived -= responseReceived;
                        oneQuery.Release();
                    }
                    // The value comes from the field that the response handler writes, or from the
                    // timeout message.
                    return responseValue;
                }
                );
            }
            private string getBidiResponse(PrinterQueueEventArgs e)
            {
                // A zero status means success and the raw response text is returned unchanged.
                if (e.StatusHResult == 0)
                {
                    return e.Response;
                } 
                  
                return handleHResultError(e.StatusHResult);
            }

            private string handleHResultError(int hResult)

            {
                // Codes outside the listed cases give the generic message followed by the decimal
                // code, so a status of -5 yields that message with "-5" appended.
                switch (hResult)
                {
                    case -2147024809:  // E_INVALIDARG
                        return NlsString.Invalid_parameter;
                    case -2147024882: //  E_OUTOFMEMORY
                        return NlsString.Out_of_memory;
                    case -2147023728:
                        return NlsString.BIdi_response_is_not_supported_by_this_driver;
                    case 1:
                        return NlsString.Error_E_FAIL___No_native_and_Bidi_support_;
                    case 262145:
                        return NlsString.BiDi_processing_is_still_pending__try_again_later_;
                    default:
                        return NlsString.BidiQueryGenericError + hResult;
                }
            }
        }

    }
}
