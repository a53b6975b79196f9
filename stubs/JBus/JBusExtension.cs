// Stand-in for the JBus extension process, which can't be had here. Registered in a session, it
// answers the spooler, printer-installer, pipe-file and XML commands over one in-memory printer
// store that the host side fills (JBusExtension.Store).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JBusType;
using RenneRa;

namespace JBusStub
{
    public class Printer
    {
        public string Driver = "";
        public string Port = "";
        /// <summary>
        /// System properties, read whole by CUPS_ServiceApplication.
        /// </summary>
        public JsonValue System = new JsonValue(json_t.Object);
        /// <summary>
        /// Properties read one by one by CUPS_InquirePrinterProperty.
        /// </summary>
        public JsonValue Properties = new JsonValue(json_t.Object);
    }

    public class PrinterStore
    {
        public Dictionary<string, Printer> Printers = new Dictionary<string, Printer>();
        /// <summary>
        /// Installed drivers with the INF path of their driver store copy.
        /// </summary>
        public Dictionary<string, string> Drivers = new Dictionary<string, string>();
        public string DefaultPrinter = "";
        /// <summary>
        /// Pipe files by path.
        /// </summary>
        public Dictionary<string, string> Files = new Dictionary<string, string>();
        public List<string> DebugLog = new List<string>();
    }

    public class JBusExtension : JsonRpcService
    {
        public static readonly PrinterStore Store = new PrinterStore();

        public JBusExtension(string a_sessionId) : base(a_sessionId, "")
        {
        }

        private static Printer Find(string a_printer)
        {
            Printer l_printer;
            if (a_printer == null || !Store.Printers.TryGetValue(a_printer, out l_printer))
                throw new JsonRpcException(-32000, "No printer " + a_printer, null);
            return l_printer;
        }

        [JsonRpcMethod]
        public string CUPS_ServiceApplication(string a_printer)
        {
            lock (Store)
            {
                Printer l_printer = Find(a_printer);
                JsonValue l_result = JsonValue.parse(l_printer.System.stringify(false));
                l_result["PrinterProperty"] = l_printer.Properties;
                return l_result.stringify(false);
            }
        }

        /// <summary>
        /// One property as JSON text; an empty object when the printer has no such property.
        /// </summary>
        [JsonRpcMethod]
        public string CUPS_InquirePrinterProperty(string a_printer, string a_key)
        {
            lock (Store)
            {
                Printer l_printer = Find(a_printer);
                return l_printer.Properties.ContainsKey(a_key) ? l_printer.Properties[a_key].stringify(false) : "{}";
            }
        }

        /// <summary>
        /// Stores each entry of the queue object into the printer's system properties.
        /// </summary>
        [JsonRpcMethod]
        public bool CUPS_InquirePrinterPropertyQueue(string a_printer, string a_queue)
        {
            lock (Store)
            {
                Printer l_printer = Find(a_printer);
                foreach (jsonPair l_pair in JsonValue.parse(a_queue))
                    l_printer.System[l_pair.key] = l_pair.value;
                return true;
            }
        }

        [JsonRpcMethod]
        public string file_load_memory(string a_path, string a_name)
        {
            lock (Store)
                return Store.Files.ContainsKey(a_path) ? Store.Files[a_path] : "";
        }

        [JsonRpcMethod]
        public bool file_save_memory(string a_path, string a_content, string a_name)
        {
            lock (Store)
                Store.Files[a_path] = a_content;
            return true;
        }

        [JsonRpcMethod("debug", "Logger")]
        public bool debug(string a_message)
        {
            lock (Store)
                Store.DebugLog.Add(a_message);
            return true;
        }

        /// <summary>
        /// XML text as JSON text: an element is an object of its attributes ("@name"), its text
        /// ("#text") and its child elements by name, an array where a name repeats.
        /// </summary>
        [JsonRpcMethod]
        public string JBToXML(string a_xml, string a_format)
        {
            if (a_format != "json")
                throw new JsonRpcException(-32602, "Unknown format " + a_format, null);
            XElement l_root = XElement.Parse(a_xml);
            JsonValue l_json = new JsonValue(json_t.Object);
            l_json[Name(l_root)] = ToJson(l_root);
            return l_json.stringify(false);
        }

        private static string Name(XElement a_element)
        {
            string l_prefix = a_element.GetPrefixOfNamespace(a_element.Name.Namespace);
            return string.IsNullOrEmpty(l_prefix) ? a_element.Name.LocalName : l_prefix + ":" + a_element.Name.LocalName;
        }

        private static JsonValue ToJson(XElement a_element)
        {
            JsonValue l_json = new JsonValue(json_t.Object);
            foreach (XAttribute l_attr in a_element.Attributes())
                l_json["@" + (l_attr.IsNamespaceDeclaration ? "xmlns:" + l_attr.Name.LocalName : l_attr.Name.LocalName)] = l_attr.Value;
            if (!a_element.HasElements && a_element.Value != "")
                l_json["#text"] = a_element.Value;
            foreach (var l_group in a_element.Elements().GroupBy(Name))
            {
                if (l_group.Count() == 1)
                {
                    l_json[l_group.Key] = ToJson(l_group.First());
                    continue;
                }
                JsonValue l_items = new JsonValue(json_t.Array);
                foreach (XElement l_child in l_group)
                    l_items.push_back(ToJson(l_child));
                l_json[l_group.Key] = l_items;
            }
            return l_json;
        }

        [JsonRpcMethod("", "JBUSPRINTINSTALLER")]
        public string getPrinterList(string a_driver)
        {
            JsonValue l_names = new JsonValue(json_t.Array);
            lock (Store)
            {
                foreach (var l_printer in Store.Printers.Where(p => p.Value.Driver == a_driver))
                    l_names.push_back(l_printer.Key);
            }
            return l_names.stringify(false);
        }

        [JsonRpcMethod("", "JBUSPRINTINSTALLER")]
        public string getDriverStoreInfPath(string a_driver)
        {
            lock (Store)
                return Store.Drivers.ContainsKey(a_driver) ? Store.Drivers[a_driver] : "";
        }

        [JsonRpcMethod("", "JBUSPRINTINSTALLER")]
        public string getDefaultPrinter()
        {
            lock (Store)
                return Store.DefaultPrinter;
        }

        [JsonRpcMethod("", "JBUSPRINTINSTALLER")]
        public bool setDefaultPrinter(string a_name)
        {
            lock (Store)
            {
                if (!Store.Printers.ContainsKey(a_name))
                    return false;
                Store.DefaultPrinter = a_name;
                return true;
            }
        }

        [JsonRpcMethod("", "JBUSPRINTINSTALLER")]
        public bool removePrinter(string a_name)
        {
            lock (Store)
            {
                if (Store.DefaultPrinter == a_name)
                    Store.DefaultPrinter = "";
                return Store.Printers.Remove(a_name);
            }
        }

        /// <summary>
        /// A driver still in use by a printer stays.
        /// </summary>
        [JsonRpcMethod("", "JBUSPRINTINSTALLER")]
        public bool removeDriver(string a_driver)
        {
            lock (Store)
            {
                if (Store.Printers.Values.Any(p => p.Driver == a_driver))
                    return false;
                return Store.Drivers.Remove(a_driver);
            }
        }
    }
}
