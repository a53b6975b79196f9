// Stand-in for Microsoft.Samples.Printing.PrinterExtension.Types, the managed printer-extension
// library's print-system types, which no registry serves. The print system's side is kept in
// memory: property bags keep their values, a queue answers BiDi queries from the answers the host
// side gives it, and a ticket keeps its XML, commits what was written and validates against its
// capabilities.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Microsoft.Samples.Printing.PrinterExtension.Types
{
    public interface IPrinterPropertyBag
    {
        string GetString(string a_name);
        void SetString(string a_name, string a_value);
    }

    public interface IPrinterQueue
    {
        string Name { get; }
        IPrinterPropertyBag GetProperties();
        void SendBidiQuery(string a_query);
        event EventHandler<PrinterQueueEventArgs> OnBidiResponseReceived;
    }

    public interface IPrintSchemaTicket
    {
        IPrintSchemaCapabilities GetCapabilities();
        Stream GetReadStream();
        Stream GetWriteStream();
        IPrintSchemaAsyncOperation CommitAsync(IPrintSchemaTicket a_ticket);
        IPrintSchemaAsyncOperation ValidateAsync();
        void NotifyXmlChanged();
    }

    public interface IPrintSchemaCapabilities
    {
        Stream GetReadStream();
    }

    public interface IPrintSchemaAsyncOperation
    {
        void Start();
        event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;
    }

    public class PrinterQueueEventArgs : EventArgs
    {
        public string Response { get; set; }
        public int StatusHResult { get; set; }
    }

    public class PrintSchemaAsyncOperationEventArgs : EventArgs
    {
        public IPrintSchemaTicket Ticket { get; set; }
        public int StatusHResult { get; set; }
    }

    /// <summary>
    /// A property bag: a missing name is an error, as in the print system.
    /// </summary>
    public class PrinterPropertyBag : IPrinterPropertyBag
    {
        private Dictionary<string, string> m_values = new Dictionary<string, string>();

        public string GetString(string a_name)
        {
            lock (m_values)
            {
                if (!m_values.ContainsKey(a_name))
                    throw new ArgumentException("No property " + a_name);
                return m_values[a_name];
            }
        }

        public void SetString(string a_name, string a_value)
        {
            lock (m_values)
                m_values[a_name] = a_value;
        }
    }

    /// <summary>
    /// A printer queue; BidiAnswers maps a query to its response and status, and an unknown query
    /// is answered with HRESULT_FROM_WIN32(ERROR_NOT_SUPPORTED).
    /// </summary>
    public class PrinterQueue : IPrinterQueue
    {
        private PrinterPropertyBag m_properties = new PrinterPropertyBag();

        public Dictionary<string, PrinterQueueEventArgs> BidiAnswers = new Dictionary<string, PrinterQueueEventArgs>();

        public PrinterQueue(string a_name)
        {
            Name = a_name;
        }

        public string Name { get; private set; }

        public event EventHandler<PrinterQueueEventArgs> OnBidiResponseReceived;

        public IPrinterPropertyBag GetProperties()
        {
            return m_properties;
        }

        public void SendBidiQuery(string a_query)
        {
            PrinterQueueEventArgs l_answer;
            if (!BidiAnswers.TryGetValue(a_query.Trim(), out l_answer))
                l_answer = new PrinterQueueEventArgs { Response = "", StatusHResult = -2147024846 };
            Task.Run(() => OnBidiResponseReceived?.Invoke(this, l_answer));
        }
    }

    public class PrintSchemaCapabilities : IPrintSchemaCapabilities
    {
        public string Xml { get; set; }

        public Stream GetReadStream()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(Xml));
        }
    }

    /// <summary>
    /// A print ticket: reads give the committed XML, a write stream holds the XML to commit, and
    /// CommitAsync makes the written XML of the given ticket the committed one.
    /// </summary>
    public class PrintSchemaTicket : IPrintSchemaTicket
    {
        public const int S_PT_NO_CONFLICT = 0x40001;
        public const int E_PRINTTICKET_FORMAT = unchecked((int)0x80040003);

        private PrintSchemaCapabilities m_capabilities;
        private MemoryStream m_written;

        public PrintSchemaTicket(string a_ticketXml, string a_capabilitiesXml)
        {
            Xml = a_ticketXml;
            m_capabilities = new PrintSchemaCapabilities { Xml = a_capabilitiesXml };
        }

        public string Xml { get; private set; }

        public int XmlChangedCount { get; private set; }

        public IPrintSchemaCapabilities GetCapabilities()
        {
            return m_capabilities;
        }

        public Stream GetReadStream()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(Xml));
        }

        public Stream GetWriteStream()
        {
            m_written = new MemoryStream();
            return m_written;
        }

        public IPrintSchemaAsyncOperation CommitAsync(IPrintSchemaTicket a_ticket)
        {
            PrintSchemaTicket l_source = (PrintSchemaTicket)a_ticket;
            return new PrintSchemaAsyncOperation(() =>
            {
                if (l_source.m_written != null)
                    Xml = new StreamReader(new MemoryStream(l_source.m_written.ToArray())).ReadToEnd();
                return 0;
            }, this);
        }

        /// <summary>
        /// Valid when every Feature's Option of the ticket is offered by that Feature in the
        /// capabilities.
        /// </summary>
        public IPrintSchemaAsyncOperation ValidateAsync()
        {
            return new PrintSchemaAsyncOperation(() =>
            {
                XElement l_caps = XElement.Parse(m_capabilities.Xml);
                foreach (XElement l_option in XElement.Parse(Xml).Descendants().Where(e => e.Name.LocalName == "Option"))
                {
                    string l_feature = (string)l_option.Parent.Attribute("name");
                    string l_name = (string)l_option.Attribute("name");
                    bool l_offered = l_caps.Descendants().Any(f => f.Name.LocalName == "Feature" && (string)f.Attribute("name") == l_feature
                        && f.Elements().Any(o => o.Name.LocalName == "Option" && (string)o.Attribute("name") == l_name));
                    if (!l_offered)
                        return E_PRINTTICKET_FORMAT;
                }
                return S_PT_NO_CONFLICT;
            }, this);
        }

        public void NotifyXmlChanged()
        {
            XmlChangedCount++;
        }
    }

    public class PrintSchemaAsyncOperation : IPrintSchemaAsyncOperation
    {
        private Func<int> m_work;
        private IPrintSchemaTicket m_ticket;

        public PrintSchemaAsyncOperation(Func<int> a_work, IPrintSchemaTicket a_ticket)
        {
            m_work = a_work;
            m_ticket = a_ticket;
        }

        public event EventHandler<PrintSchemaAsyncOperationEventArgs> Completed;

        public void Start()
        {
            Task.Run(() => Completed?.Invoke(this, new PrintSchemaAsyncOperationEventArgs { Ticket = m_ticket, StatusHResult = m_work() }));
        }
    }
}
