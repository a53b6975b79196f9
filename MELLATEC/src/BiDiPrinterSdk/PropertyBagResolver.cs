using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Win32;
using Microsoft.Samples.Printing.PrinterExtension;
using Microsoft.Samples.Printing.PrinterExtension.Types;
using FWLogger;
using FW5SDK;
using RenneRa;
using JBusType;
using JBusCore;

namespace BiDiPrinterSdk
{
    /// <summary>
    /// URL resolver for IPrinterPropertyBag
    /// </summary>
    public class PropertyBagResolver : UrlResolverScheme
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PropertyBagResolver(UrlResolver a_resolver,string a_printerName, PrinterExtensionEventArgs a_printerContext, string a_sessionId):
            base() 
        {
            // The order of registration decides which host getHost returns first; every host is
            // built against the same context and session.
            this.addHost(new UserPropertyBagResolver(a_printerContext,a_sessionId));
            this.addHost(new DriverPropertyBagResolver(a_printerContext,a_sessionId));
            this.addHost(new QueuePropertyBagResolver(a_resolver,a_printerName,a_printerContext,a_sessionId));
        }

        /// <summary>
        /// Return a proper registered UrlResolverHost.
        /// </summary>
        /// <param name="hostScheme">Sub class scheme string</param>
        public UrlResolverHost getHost(string hostScheme) 
        {
            foreach(UrlResolverHost host in m_hosts) 
            {
                // Matching ignores case, and the first registered host whose names include the
                // scheme wins.
                if(host.Host().Contains(hostScheme,StringComparer.OrdinalIgnoreCase))
                {
                    return host;
                }
            }
            return null;
        }

        /// <summary>
        /// Return the <scheme> part of the URI (scheme://host/path/to/property)
        /// </summary>
        public override string[] Scheme() 
        {
            return new string[] { "pb" };
        }

        /// <summary>
        ///Base class for Json object's load property method
        /// </summary>
        public class PropertyLoader 
        {
            /// <summary>
            /// Json object which stores loaded property
            /// </summary>
            public JsonValue m_cache;

            /// <summary>
            /// Return a list of path extracted from a_uri's path.
            /// </summary>
            /// <param name="a_uriPath">uri path to be cut</param>
            /// <returns>Split path list</returns>
            public virtual List<string> getParts(string a_uriPath)
            {
                List<string> parts = a_uriPath.Split('/').ToList();
                // The path starts with '/', so the first split element is always empty and is
                // dropped. For example "/jobTemplate/OrderOfPages" becomes ["jobTemplate",
                // "OrderOfPages"]. An empty path leaves an empty list, and callers that read
                // parts[0] then throw.
                parts.RemoveAt(0);
                return parts;
            }
            
            /// <summary>
            /// Load property from file to Json object
            /// </summary>
            /// <param name="a_uriPath">path of the property</param>
            public virtual void loadPropertiesToCache(string a_uriPath)
            {
            }

            /// <summary>
            /// Return Json object contains property
            /// </summary>
            public virtual JsonValue getCache()
            {
                return m_cache;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            public PropertyLoader()
            {
                this.m_cache = new JsonValue(json_t.Object);
            }
        }

        /// <summary>
        /// Class which loads job template property of printer
        /// </summary>
        public class PrintSpoolerQPBLoader : PropertyLoader
        {
            string sessionId = "";
            string m_printerName;

            JBusBridge m_bridge = new JBusBridge();

            /// <summary>
            /// Constructor
            /// </summary>
            public PrintSpoolerQPBLoader(string a_printerName, string a_sessionId, JsonValue a_cache)
                : base()
            {
                this.m_cache = a_cache;
                sessionId = a_sessionId;
                m_printerName = a_printerName;
            }

            /// <summary>
            /// Load property from printer
            /// </summary>
            /// <param name="a_uriPath">path of the property</param>
            public override void loadPropertiesToCache(string a_uriPath)
            {
                List<string> parts = this.getParts(a_uriPath);

                // Each top-level segment is fetched at most once per cache; later reads under the
                // same segment are served from the cache.
                if (this.m_cache.ContainsKey(parts[0]))
                {
                    return;
                }

                Handler handler = RenneRa.Handler.GetSessionHandler(sessionId);
                JsonValue tmpJson = new JsonValue(json_t.Object); 
                JsonValue tmpSystemCache = new JsonValue(json_t.Object); 

                //try read private property from printer
                try
                {
                    //stored config property to cache object
                    if (this.m_cache.Count() == 0) 
                    {
                        tmpSystemCache = JsonValue.parse((string)m_bridge.JCall("CUPS_ServiceApplication", new List<JSON>() { m_printerName }));

                        foreach (jsonPair pair in tmpSystemCache)
                        {
                            if (pair.key == "PrinterProperty")
                            {
                                this.m_cache[pair.key] = pair.value;
                            }
                            else
                            {
                                this.m_cache["cups-" + pair.key] = pair.value;
                            }
                        }
                    }
                    tmpJson = JsonValue.parse((string)m_bridge.JCall("CUPS_InquirePrinterProperty", new List<JSON>() { m_printerName, parts[0]}));
                    // The inquired value is stored under the first segment even if it came back
                    // empty, so the same segment is not inquired again.
                    this.m_cache[parts[0]] = tmpJson;

                    //Read UPB
                    if (this.m_cache.Count() == 0)
                    {
                        JsonValue tmpUpb = new JsonValue(json_t.Object);
                        string pipefileUPB = @"\\pipe\print\upb_" + m_printerName + @"_query";
                        try
                        {
                            tmpUpb = handler.JCall("file_load_memory", pipefileUPB);
                        }
                        catch
                        {
                            Logger.Error("file_load_memory  error: " + pipefileUPB, @"MELLATEC\Properties\Resolvers\Print\PropertyBagResolver.cs", "loadPropertiesToCache()", 133);
                            return;
                        }
                        //cache UPB data
                        try
                        {
                            foreach (jsonPair pair in tmpUpb)
                            {
                                this.m_cache[pair.key] = pair.value;
                            }
                        }
                        catch
                        {
                            Logger.Error("cache upb data error. ", @"MELLATEC\Properties\Resolvers\Print\PropertyBagResolver.cs", "loadPropertiesToCache()", 144);
                            return;
                        }

                    }
                }
                catch
                {
                    // Any failure is logged and swallowed, so the caller goes on to read whatever
                    // the cache holds, which may be nothing.
                    Logger.Error("CUPS_InquirePrinterProperty error", @"MELLATEC\Properties\Resolvers\Print\PropertyBagResolver.cs", "loadPropertiesToCache()", 152);
                }
            }
        }

        /// <summary>
        /// Class which loads job template property of printer queue
        /// </summary>
        public class QueuePropertyBagLoader : PropertyLoader 
        {
            private IPrinterPropertyBag m_propertyBag;
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="a_bag">Job template property</param>
            /// <param name="a_cache">Json object to store loaded property</param>
            public QueuePropertyBagLoader(IPrinterPropertyBag a_bag, JsonValue a_cache):
                base() 
            {
                this.m_cache = a_cache;
                m_propertyBag = a_bag;
            }

            /// <summary>
            /// Load property from Job template to cache
            /// </summary>
            /// <param name="a_uriPath">path of the property</param>
            public override void loadPropertiesToCache(string a_uriPath)
            {
                List<string> parts = this.getParts(a_uriPath);

                // Only the first segment is looked up in the bag. Deeper segments are resolved
                // inside the parsed JSON by the proxy.
                if (!this.m_cache.ContainsKey(parts[0])) 
                {
                    string propVal = m_propertyBag.GetString(parts[0]);
                    try 
                    {
                        // Values that look like JSON objects or arrays are parsed so that deeper
                        // path segments can reach into them. If parsing fails, the raw string is
                        // stored instead, so a key is always added.
                        if (JsonValue.isEnumerable(propVal))
                        {
                            this.m_cache.Add(parts[0], JsonValue.parse(propVal));
                        }
                        else
                        {
                            this.m_cache.Add(parts[0], propVal);
                        }
                    }
                    catch (Exception) 
                    {
                        this.m_cache.Add(parts[0], propVal);
                    }
                }
            }
        }

        /// <summary>
        /// PropertyBag access proxy base class
        /// </summary>
        public abstract class PropertyBagProxy 
        {
            /// <summary>
            /// Retrieve json object's property with 'key'
            /// </summary>
            /// <param name="key">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            public abstract string getString(string key);

            /// <summary>
            /// Set 'key' to the specified value
            /// </summary>
            /// <param name="key">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            public abstract void setString(string key, string val);

            /// <summary>
            /// Constructor
            /// </summary>
            protected PropertyBagProxy() { }
        }

        /// <summary>
        /// pbqueue: and pbqpb: access proxy class
        /// </summary>
        public class LoadedPropertyBagProxy : PropertyBagProxy 
        {
            PropertyLoader m_loader;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="a_loader">PropertyLoader object to load Json object and store cache</param>
            public LoadedPropertyBagProxy(PropertyLoader a_loader) 
            {
                m_loader = a_loader;
            }

            /// <summary>
            /// Retrieve json object's property with 'key'
            /// </summary>
            /// <param name="a_uriPath">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            public override string getString(string a_uriPath)
            {
                string retVal = "";

                m_loader.loadPropertiesToCache(a_uriPath);

                JsonValue curNode = m_loader.getCache();

                //Found out matching prefix 
                int matchCount = 0;
                List<string> parts = m_loader.getParts(a_uriPath);
                // Walks the cache one segment at a time and stops at the first segment that is
                // missing or whose node is not an object; matchCount records how deep the walk
                // got.
                for (int i = 0; i < parts.Count; i++)
                {
                    if (curNode.getType() == json_t.Object && curNode.ContainsKey(parts[i]))
                    {
                        ++matchCount;
                        curNode = curNode[parts[i]];
                    }
                    else
                    {
                        break;
                    }
                }

                //Found match item 
                if (matchCount == parts.Count)
                {
                    if (curNode.getType() == json_t.String)
                    {
                        retVal = (string)curNode;
                    }
                    else
                    {
                        // Non-string leaves are returned as compact JSON text, so objects, arrays
                        // and numbers all come back serialized.
                        retVal = curNode.stringify(false);
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Set 'key' to the specified  value
            /// </summary>
            /// <param name="a_uriPath">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            /// <param name="val">predefined value</param>
            public override void setString(string a_uriPath, string val)
            {
                JsonValue rootNode = m_loader.getCache();
                JsonValue curNode = rootNode;
                bool exist = true;

                List<string> parts = m_loader.getParts(a_uriPath);
                for (int i = 0; i < parts.Count; i++)
                {
                    // curNode trails rootNode by one level; this is what lets the final assignment
                    // target the parent of the last segment.
                    curNode = rootNode;
                    // Once one segment is missing, exist stays false, so every deeper segment is
                    // created fresh without another lookup.
                    if (exist && rootNode.ContainsKey(parts[i]))
                    {
                        rootNode = rootNode[parts[i]];
                    }
                    else
                    {
                        exist = false;
                        rootNode.Add(parts[i], new JsonValue(json_t.Object));
                        rootNode = rootNode[parts[i]];
                    }
                }
                // After the loop curNode is the parent of the last segment, so the value replaces
                // that leaf even if it already held an object; missing segments were created as
                // empty objects on the way down.
                curNode[parts[parts.Count - 1]] = val;
            }

            /// <summary>
            /// Return the cache json object
            /// </summary>
            public JsonValue getCache()
            {
                return m_loader.getCache();
            }
        }

        /// <summary>
        /// pbdriver: access proxy class
        /// </summary>
        public class DriverPropertyBagProxy : PropertyBagProxy 
        {
            IPrinterPropertyBag m_propertyBag;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="a_bag">Driver property bag</param>
            public DriverPropertyBagProxy(IPrinterPropertyBag a_bag) 
            {
                m_propertyBag = a_bag;
            }

            /// <summary>
            /// Retrieve json object's property with 'key'
            /// </summary>
            /// <param name="a_uriPath">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            public override string getString(string a_uriPath)
            {
                // The driver bag's key is the path's last segment.
                return m_propertyBag.GetString(a_uriPath.Split('/').Last());
            }

            /// <summary>
            /// Set 'key' to the specified  value
            /// </summary>
            /// <param name="a_uriPath">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            /// <param name="val">predefined value</param>
            public override void setString(string a_uriPath, string val)
            {
                m_propertyBag.SetString(a_uriPath.Split('/').Last(), val);
            }
        }

        /// <summary>
        ///  pbuser: access proxy class
        /// </summary>
        public class UserPropertyBagProxy : PropertyBagProxy 
        {
            IPrinterPropertyBag m_propertyBag;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="a_bag">Driver's user setting property bag</param>
            public UserPropertyBagProxy(IPrinterPropertyBag a_bag) 
            {
                m_propertyBag = a_bag;
            }

            /// <summary>
            /// Retrieve json object's property with 'key'
            /// </summary>
            /// <param name="a_uriPath">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            public override string getString(string a_uriPath)
            {
                return m_propertyBag.GetString(a_uriPath);
            }

            /// <summary>
            /// Set 'key' to the specified  value
            /// </summary>
            /// <param name="a_uriPath">path of the property. eg. pbqueue://queuename/jobTemplate/PrintingPreferences/OrderOfPages</param>
            /// <param name="val">predefined value</param>
            public override void setString(string a_uriPath, string val)
            {
                m_propertyBag.SetString(a_uriPath, val);
            }
        }

        /// <summary>
        /// Resolver for "pbqueue:" path. 
        /// </summary>
        public class QueuePropertyBagResolver : UrlResolverHost
        {
            private JsonValue m_cacheJson;
            private PropertyLoader m_loader;
            private PropertyBagProxy m_proxy;
            private QueuePropertyBagWriter m_propWriter;
            private PrinterExtensionEventArgs printerContext;
            

            /// <summary>
            /// Construction accepting owner Queue Properties.
            /// </summary>
            /// <param name="a_printerContext">PrinterProperty context</param>
            public QueuePropertyBagResolver(UrlResolver a_resolver,string a_printerName, PrinterExtensionEventArgs a_printerContext, string a_sessionId)
                : base()
            {
                this.printerContext = a_printerContext;

                this.m_cacheJson = new JsonValue(json_t.Object);
                // With no printer context, settings come from the spooler bridge. Otherwise they
                // come from the queue's property bag. Both loaders fill the same m_cacheJson,
                // which write() reads.
                if (this.printerContext == null) 
                {
                    this.m_loader = new PrintSpoolerQPBLoader(a_printerName, a_sessionId, m_cacheJson);
                }
                else 
                {
                    this.m_loader = new QueuePropertyBagLoader(this.printerContext.Queue.GetProperties(), m_cacheJson);
                }
                // The writer registers itself as a JSON-RPC service in the "QPB" namespace. It
                // holds this resolver so that write() can reach its cache.
                this.m_propWriter = new QueuePropertyBagWriter(this,a_resolver, a_printerName, a_sessionId);
                this.m_proxy = new LoadedPropertyBagProxy(this.m_loader);
            }

            /// <summary>
            /// Return the <host> part of the URI (scheme://host/path/to/property)
            /// </summary>
            public override string[] Host()
            {
                return new string[] { "queue" };
            }

            /// <summary>
            /// Retrieve a data stream for this scheme.
            /// </summary>
            /// <param name="a_uri">URI for the property (scheme://host/path/to/property)</param>
            /// <param name="a_opt">Stream access control</param>
            public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
            {
                return new QueuePropertyBagStream(a_uri, this.m_proxy,a_opt);
            }

            /// <summary>
            /// Class which implements Json-Rpc method to store cache Json object to Driver's property bag or file, or to config file of printer
            /// </summary>
            public class QueuePropertyBagWriter : JsonRpcService 
            {
                private Handler handler;
                private string m_printerName;
                private UrlResolver m_resolver;
                private PropertyBagResolver m_pbr;
                private QueuePropertyBagResolver m_qpbr;

                public QueuePropertyBagWriter(QueuePropertyBagResolver a_qpbr,UrlResolver a_resolver, string a_printerName, string a_sessionId,string a_ns = "QPB") 
                    : base(a_sessionId,a_ns,true,false) 
                {
                    handler = RenneRa.Handler.GetSessionHandler(a_sessionId);
                    m_resolver = a_resolver;
                    m_printerName = a_printerName;
                    m_qpbr = a_qpbr;
                }


                /// <summary>
                /// Set a new printer property context
                /// </summary>
                /// <param name="name">printer's name</param>
                [JsonRpcMethod]
                public bool setPrinterContext(string name)
                {
                    m_printerName = name;

                    PrinterExtensionEventArgs printerContext = null;

                    // The "pb" scheme is replaced as a whole. This builds fresh user, driver and
                    // queue resolvers with empty caches, so edits that were never written are
                    // dropped. The context is always null, so the spooler and file loaders are
                    // used.
                    m_resolver.RemoveScheme("pb");
                    m_pbr = new PropertyBagResolver(m_resolver, m_printerName, printerContext, handler.SessionId);
                    m_resolver.AddScheme(m_pbr);

                    // From here on, write() saves the new queue resolver's cache instead of the
                    // one that created this writer.
                    m_qpbr = (QueuePropertyBagResolver)m_pbr.getHost("queue");



                    return true;
                }

                /// <summary>
                /// Set a new printer property context
                /// </summary>
                /// <param name="id">printer's id</param>
                [JsonRpcMethod]
                public bool setPrinterContextById(string id)
                {
                    m_printerName = id;
                    PrinterExtensionEventArgs printerContext = null;
                    m_resolver.RemoveScheme("pb");
                    // The id names the printer to the spooler loader and to write().
                    m_pbr = new PropertyBagResolver(m_resolver, m_printerName, printerContext, handler.SessionId);
                    m_resolver.AddScheme(m_pbr);

                    m_qpbr = (QueuePropertyBagResolver)m_pbr.getHost("queue");
                    return true;
                }

                /// <summary>
                /// Stote cache Json object to Driver's property bag or file, or to config file of printer
                /// </summary>
                [JsonRpcMethod]
                public bool write()
                {
                    JBusBridge bus = new JBusBridge();
                    string errorMessage = "";

                    JsonValue queue = new JsonValue(json_t.Object);

                    //import cache Json to driver or file
                    foreach (jsonPair pair in this.m_qpbr.m_cacheJson)
                    {
                        string prefix = "cups-";
                        //if not child node
                        if (pair.key.IndexOf("PrinterProperty") == -1 && pair.key.IndexOf(prefix) == -1)
                        {
                            string val = "";
                            if (pair.value.getType() == json_t.String)
                            {
                                val = (string)pair.value;
                            }
                            else
                            {
                                val = pair.value.stringify(false);
                            }
                            // A failed set is logged, and the loop then goes on to the next key.
                            // The method returns false only when logging that failure itself
                            // throws.
                            if (!(bool)bus.JCall("CUPS_InquirePrinterProperty", new List<JSON>() { m_printerName, pair.key, val}))
                            {
                                errorMessage = "CUPS_InquirePrinterProperty " + m_printerName + " " + pair.key + " " + val + " 's set failed.";
                                try
                                {
                                    Logger.Error(errorMessage, @"MELLATEC\Properties\Resolvers\Print\PropertyBagResolver.cs", "write()", 640);
                                }
                                catch
                                {
                                    this.handler.JCall("Logger.debug", "Logger.Error  error: " + errorMessage);
                                    return false;
                                }
                            }
                        }
                        //save child node in queue
                        else if (pair.key.IndexOf(prefix) == 0)
                        {
                            string val = "";
                            if (pair.value.getType() == json_t.String)
                            {
                                val = (string)pair.value;
                            }
                            else
                            {
                                val = pair.value.stringify(false);
                            }
                            // The "cups-" prefix added on load is removed again. For example
                            // "cups-copies" is saved as "copies".
                            queue[pair.key.Substring(prefix.Length)] = val; 
                        }
                    }

                    //Save job template's queue in job template
                    bus.JCall("CUPS_InquirePrinterPropertyQueue", new List<JSON>() { m_printerName,queue.stringify(false) });
                    return true;
                }
            }

            /// <summary>
            /// Stream class for pbqueue: path
            /// </summary>
            public class QueuePropertyBagStream : MemoryStream
            {
                private bool m_dirty = true;
                private Uri m_uri;
                private PropertyBagProxy m_propBag;
                /// <summary>
                /// Construcutor
                /// </summary>
                /// <param name="a_uri">Path for pbqueue:</param>
                /// <param name="a_propBag">PropertyBagProxy which handles job template</param>
                /// <param name="a_opt">Stream access control, ex: ResolveOptions.CreateOrOpen</param>
                public QueuePropertyBagStream(Uri a_uri, PropertyBagProxy a_propBag,UrlResolver.ResolveOptions a_opt)
                    : base()
                {
                    m_uri = a_uri;
                    m_propBag = a_propBag;
                    try
                    {
                        // The stream is filled with the current value when it is opened. If the
                        // read throws, the stream stays empty, but only when the options allow
                        // creating a new value.
                        string val = m_propBag.getString(this.m_uri.AbsolutePath);

                        UTF8Encoding encoding = new UTF8Encoding();
                        byte[] data = encoding.GetBytes(val);
                        this.Write(data, 0, data.Length);
                        this.Position = 0;
                    }
                    catch (Exception)
                    {
                        if (!a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.CreateIfNotExist))
                        {
                            throw;
                        }
                    }
                }

                public override void Write(byte[] a_buffer, int a_offset, int a_count)
                {
                    base.Write(a_buffer, a_offset, a_count);
                    m_dirty = true;
                }

                /// <summary>
                /// Store cache Json object to Driver's property bag
                /// </summary>
                public override void Flush()
                {
                    try
                    {
                        // m_dirty starts true, is set by each write and is cleared before writing,
                        // so a Flush writes only what changed since the last one. A failing write
                        // is passed on to the caller and is not retried.
                        if (m_dirty)
                        {
                            m_dirty = false;
                            // Convert the stream to a string
                            byte[] buf = this.ToArray();
                            // ToArray copies the whole buffer whatever the position, so the write
                            // uses the full content and not just the part after the cursor.
                            string val = new UTF8Encoding().GetString(buf, 0, buf.Length);

                            m_propBag.setString(m_uri.AbsolutePath, val);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Class which loads user property bag of printer
        /// </summary>
        public class FileUPBLoader : PropertyLoader 
        {
            string sessionId = "";
            bool isLoaded = false;
            /// <summary>
            /// Constructor
            /// </summary>
            public FileUPBLoader(string a_sessionId, JsonValue a_cache)
                : base()
            {
                this.m_cache = a_cache;
                sessionId = a_sessionId;
            }
            /// <summary>
            /// Load property from file to cache json object
            /// </summary>
            /// <param name="a_uriPath">property path</param>
            public override void loadPropertiesToCache(string a_uriPath)
            {
                List<string> parts = this.getParts(a_uriPath);
                // The file is loaded once per loader, even if it was empty. Replacing m_cache
                // swaps in a new object, so the caller's original JsonValue is not the one that
                // gets filled.
                if (!isLoaded)
                {
                    Handler handler = RenneRa.Handler.GetSessionHandler(sessionId);
                    string _userPropertyBag = (string)handler.JCall("file_load_memory", @"\\pipe\print\user.property_bag", "user.property_bag");

                    // An empty file leaves the cache as an empty object.
                    if (_userPropertyBag != "")
                    {
                        m_cache = JsonValue.parse(_userPropertyBag);
                    }
                    isLoaded = true;
                }
            }
        }

        /// <summary>
        /// Resolver for "pbdriver:" path. 
        /// </summary>
        public class DriverPropertyBagResolver : UrlResolverHost
        {
            private PropertyBagProxy m_proxy;
            private PrinterExtensionEventArgs m_propContext;
            private string sessionId;

            /// <summary>
            /// Construction accepting owner Queue Properties
            /// </summary>
            /// <param name="a_printerContext">owner Queue Properties</param>
            public DriverPropertyBagResolver(PrinterExtensionEventArgs a_printerContext, string a_sessionId) 
                :base() 
            {
                m_propContext = a_printerContext;
                sessionId = a_sessionId;
                if (a_printerContext == null)
                {
                    PropertyLoader loader = new FileUPBLoader(sessionId, new JsonValue(json_t.Object));
                    m_proxy = new LoadedPropertyBagProxy(loader);
                }
                else
                {
                    m_proxy = new DriverPropertyBagProxy(a_printerContext.DriverProperties);
                }
            }

            /// <summary>
            /// Return the <host> part of the URI (scheme://host/path/to/property)
            /// </summary>
            public override string[] Host()
            {
                return new string[] { "driver" };
            }

            /// <summary>
            /// Retrieve a data stream for this scheme.
            /// </summary>
            /// <param name="a_uri">URI for the property (scheme://host/path/to/property)</param>
            /// <param name="a_opt">Stream access control</param>
            public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
            {
                return new DriverPropertyBagStream(a_uri, this.m_proxy, a_opt, sessionId);
            }

            public class DriverPropertyBagStream : MemoryStream
            {
                private bool m_dirty = true;
                private Uri m_uri;
                private PropertyBagProxy m_propBag;
                private string sessionId = "";
                public DriverPropertyBagStream(Uri a_uri,PropertyBagProxy a_propBag,UrlResolver.ResolveOptions a_opt,string a_sessionId)
                    :base()
                {
                    m_uri = a_uri;
                    m_propBag = a_propBag;
                    sessionId = a_sessionId;

                    try
                    {
                        string val = m_propBag.getString(m_uri.AbsolutePath);

                        UTF8Encoding encoding = new UTF8Encoding();
                        byte[] data = encoding.GetBytes(val);
                        this.Write(data, 0, data.Length);
                        this.Position = 0;
                    }
                    catch
                    {
                        if (!a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.CreateIfNotExist))
                        {
                            throw;
                        }
                    }
                }

                public override void Write(byte[] a_buffer, int a_offset, int a_count)
                {
                    base.Write(a_buffer, a_offset, a_count);
                    m_dirty = true;
                }

                /// <summary>
                /// Store the stream content to the driver property bag.
                /// </summary>
                public override void Flush()
                {
                    try
                    {
                        if (m_dirty)
                        {
                            m_dirty = false;

                            // The contents are read back through UrlResolver.FromStream. As in
                            // the queue stream, errors here are passed on to the caller.
                            string val = FW5SDK.UrlResolver.FromStream(this, false);
                            m_propBag.setString(m_uri.AbsolutePath, val);
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Resolver for "pbuser:" path. 
        /// </summary>
        public class UserPropertyBagResolver : UrlResolverHost
        {
            private PropertyBagProxy m_proxy;
            private PrinterExtensionEventArgs m_propContext;
            private string sessionId;

            /// <summary>
            /// Construction accepting owner Queue Properties
            /// </summary>
            /// <param name="a_printerContext">owner Queue Properties</param>
            public UserPropertyBagResolver(PrinterExtensionEventArgs a_printerContext, string a_sessionId) 
                :base() 
            {
                m_propContext = a_printerContext;
                sessionId = a_sessionId;
                if (a_printerContext == null)
                {
                    PropertyLoader loader = new FileUPBLoader(sessionId, new JsonValue(json_t.Object));
                    m_proxy = new LoadedPropertyBagProxy(loader);
                }
                else
                {
                    m_proxy = new UserPropertyBagProxy(a_printerContext.UserProperties);
                }
            }

            /// <summary>
            /// Return the <host> part of the URI (scheme://host/path/to/property)
            /// </summary>
            public override string[] Host()
            {
                return new string[] { "user" };
            }

            /// <summary>
            /// Retrieve a data stream for this scheme.
            /// </summary>
            /// <param name="a_uri">URI for the property (scheme://host/path/to/property)</param>
            /// <param name="a_opt">Stream access control</param>
            public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
            {
                return new UserPropertyBagStream(a_uri, this.m_proxy, a_opt, sessionId);
            }

            public class UserPropertyBagStream : MemoryStream
            {
                private bool m_dirty = true;
                private Uri m_uri;
                private PropertyBagProxy m_propBag;
                private string sessionId = "";
                public UserPropertyBagStream(Uri a_uri, PropertyBagProxy a_propBag, UrlResolver.ResolveOptions a_opt, string a_sessionId)
                    :base()
                {
                    m_uri = a_uri;
                    m_propBag = a_propBag;
                    sessionId = a_sessionId;

                    try
                    {
                        string val = m_propBag.getString(m_uri.AbsolutePath);

                        UTF8Encoding encoding = new UTF8Encoding();
                        byte[] data = encoding.GetBytes(val);
                        this.Write(data, 0, data.Length);
                        this.Position = 0;
                    }
                    catch
                    {
                        if (!a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.CreateIfNotExist))
                        {
                            throw;
                        }
                    }
                }

                public override void Write(byte[] a_buffer, int a_offset, int a_count)
                {
                    base.Write(a_buffer, a_offset, a_count);
                    m_dirty = true;
                }

                /// <summary>
                /// Write any dirty buffers to persistent storage. If nothing is
                /// written then nothing will be flushed.
                /// </summary>

                public override void Flush()
                {
                    try
                    {
                        if (m_dirty)
                        {
                            m_dirty = false;
                            string val = FW5SDK.UrlResolver.FromStream(this, false);
                            m_propBag.setString(m_uri.AbsolutePath, val);

                            // Without a printer context, the user settings live in the cache
                            // loaded from the pipe file, so the whole cache is saved back after
                            // each write.
                            if (m_propBag is LoadedPropertyBagProxy)
                            {
                                LoadedPropertyBagProxy _proxy = (LoadedPropertyBagProxy)m_propBag;
                                Handler handler = RenneRa.Handler.GetSessionHandler(sessionId);
                                handler.JCall("file_save_memory", @"\\pipe\print\user.property_bag", _proxy.getCache().stringify(false), "user.property_bag");
                            }
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }
    }
}
