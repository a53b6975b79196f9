/*
 * Exposes printer-spooler operations as JSON-RPC methods covering custom paper sizes, forms, ports
 * and port addresses for one printer. Paper sizes are read locally from a print queue's
 * capabilities XML, or from a supplied print ticket. Adding or deleting sizes, listing forms and
 * ports, and creating or deleting ports are forwarded as calls over the JBus bridge. Port
 * classification and address lookups combine port-name prefix tests, IP parsing through
 * Windows.Networking.HostName, and WMI property queries. AddCustomPaperSize and
 * DeleteCustomPaperSize search the list built by the last GetCustomPaperSizes call, so sizes must
 * be listed before they can be added or deleted.
 */
using System;
using System.Net.Http;

using System.Collections.Generic;
using System.Linq;
using RenneRa;
using JBusType;


using System.Printing;
using System.Xml.Linq;
using System.Management;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Forms;

namespace MELLATEC
{
	public class PrintSpooler : JsonRpcService
	{
        private readonly JBusCore.JBusBridge mBus;
        /// <summary>
        /// Cache of the last paper-size listing. It starts as an empty array, so duplicate and
        /// delete lookups find nothing until GetCustomPaperSizes has run.
        /// </summary>
        private JsonValue customSize = new JsonValue(json_t.Array);
        /// <summary>
        /// Set directly by the print-ticket constructor, or rebuilt by GetCustomPaperSizes when the
        /// named printer's queue is found; null means no sizes can be listed.
        /// </summary>
        private PrintTicketHelper.PrintTicket mPT;
        private string mRpcSessionId;
        /// <summary>
        /// Empty string means the port name has not been resolved yet; getPortName fills it on
        /// first success and returns it from then on.
        /// </summary>
        private string mPortName;
        /// <summary>
        /// Only the printer-name constructor sets this; with the print-ticket constructor it stays
        /// null, so the queue lookup and DocumentProperties are skipped.
        /// </summary>
        private string mPrinterName;

		/// <summary>
		/// Used when the printer is known by name; paper sizes are then loaded from that queue on
		/// demand.
		/// </summary>
		public PrintSpooler(
			string a_printerName,
			string a_jsonrpcSessionId = "",
			string a_ns = "PRINTSPOOLER")
			: base(a_jsonrpcSessionId, a_ns, true, false)
		{
            mBus = new JBusCore.JBusBridge(LocalizedText.StringTable.Get(228));
			mPortName = "";
			mPrinterName = a_printerName;
			mRpcSessionId = a_jsonrpcSessionId;
		}

        /// <summary>
        /// Used when a print ticket is already available; GetCustomPaperSizes then refreshes that
        /// ticket's capabilities instead of querying a queue.
        /// </summary>
        public PrintSpooler(
			PrintTicketHelper.PrintTicket a_pt,
            string a_jsonrpcSessionId = "",
            string a_ns = "PRINTSPOOLER")
			: base(a_jsonrpcSessionId, a_ns, true, false)
		{
            mBus = new JBusCore.JBusBridge(LocalizedText.StringTable.Get(228));
			mPortName = "";
			mPT = a_pt;
			mRpcSessionId = a_jsonrpcSessionId;
		}

		[JsonRpcMethod("", "")]
		public string GetCustomPaperSizes()
		{
            // Reset on every call so entries from an earlier listing never survive a refresh.
            customSize = new JsonValue(json_t.Array);
			bool need_update = true;

			if (mPrinterName != null)
			{
				using (LocalPrintServer localPrintServer = new LocalPrintServer())
				using (PrintQueueCollection pc = localPrintServer.GetPrintQueues())
				{
					var en = pc.GetEnumerator();
					PrintQueue pq = null;
					// Queues that do not match are disposed as they are passed; the match is kept
					// open until its capabilities have been read.
					while (en.MoveNext())
					{
						var printerItem = (PrintQueue)en.Current;
						if (printerItem.Name == mPrinterName) { pq = printerItem; break; }
						printerItem.Dispose();
					}
					if (pq != null)
					{
						XElement cpxml = XElement.Load(pq.GetPrintCapabilitiesAsXml());
						pq.Dispose();
						// The fresh capabilities XML is passed as both arguments, so no separate
						// updateCapability call is needed afterwards.
						mPT = new PrintTicketHelper.PrintTicket(cpxml, cpxml);
						need_update = false;
					}
				}
			}
			// Printer not found and no ticket supplied: an empty string is returned, not an empty
			// JSON array.
			if (mPT == null) return "";
			if (need_update) mPT.updateCapability();

            foreach (XElement xe in mPT.GetAllOptionsXElement( LocalizedText.StringTable.Get(240) ))
            {
                // Only options whose attribute value contains the filter entry are treated as
                // custom sizes; other options are ignored.
                if (xe.Attribute(LocalizedText.StringTable.Get(278)).Value.ToString().Contains( LocalizedText.StringTable.Get(290) ))
				{
                    string name = "";
					string psk = xe.Attribute(LocalizedText.StringTable.Get(278)).Value;

					int width = 0, height = 0;
					// Scans every descendant for the three tagged values. A value that
					// Convert.ToInt32 cannot parse is swallowed and leaves width or height at 0.
					foreach (XElement xe1 in xe.Descendants())
					{
						try
						{
                            var xa = xe1.Attribute(LocalizedText.StringTable.Get(278));
                            if (xa != null)
                            {
                                if (xa.Value == LocalizedText.StringTable.Get(310))
                                {
                                    name = xe1.Value;
                                }
                                else if (xa.Value == LocalizedText.StringTable.Get(344))
                                {
                                    width = Convert.ToInt32(xe1.Value);
                                }
                                else if (xa.Value == LocalizedText.StringTable.Get(384))
                                {
                                    height = Convert.ToInt32(xe1.Value);
                                }
                            }
						}
						catch { }
					}
                    // Incomplete options are skipped. This check also keeps name[name.Length - 1]
                    // below from reading an empty string.
                    if ((name == "") || (width == 0) || (height == 0))
                    {
                        continue;
                    }

                    string units = LocalizedText.StringTable.Get( 426 );
					char lastChar = name[name.Length - 1];
					// A trailing space on the name marks the alternate unit. For example, "A "
					// with 2100 by 2970 becomes name "A" with the units entry 434.
					if (lastChar == ' ')
					{
                        units = LocalizedText.StringTable.Get(434);
						name = name.Remove(name.Length - 1);
					}

					// Checked again because removing the space can empty a name that was a single
					// space.
					if (name == "" || width == 0 || height == 0)
					{
						continue;
					}

                    JsonValue cs = new JsonValue(json_t.Object);
                    cs[ LocalizedText.StringTable.Get(278) ] = name;
                    cs[ LocalizedText.StringTable.Get(446) ] = psk;
                    // Width and height are stored as strings, not numbers, in the returned JSON.
                    cs[ LocalizedText.StringTable.Get(466) ] = width.ToString();
                    cs[ LocalizedText.StringTable.Get(480) ] = height.ToString();
                    cs[ LocalizedText.StringTable.Get(496) ] = units;
                    customSize.push_back(cs);
				}
			}
            return customSize.stringify(false);
		}

		[JsonRpcMethod("", "")]
		public string AddCustomPaperSize(string a_name, float a_width, float a_height, string a_units)
		{
            // The name is compared before it is trimmed, against the cached list from the last
            // GetCustomPaperSizes call.
            foreach (JsonValue s in customSize)
            {
                if ((string)s[ LocalizedText.StringTable.Get(278) ] == a_name)
                {
                    return LocalizedText.StringTable.Get(510);
                }
            }

			a_name = a_name.Trim();
			// For the alternate unit, the same suffix that DeleteCustomPaperSize appends is added
			// to the name, so the bridge sees matching names on add and delete.
			if (a_units == LocalizedText.StringTable.Get(434))
			{
                a_name += LocalizedText.StringTable.Get(542);
			}

			// float.ToString uses the current culture, so the decimal separator sent over the
			// bridge depends on the machine's settings.
			string width = a_width.ToString();
			string height = a_height.ToString();

            JsonValue result = mBus.JCall( LocalizedText.StringTable.Get(548), new List<JSON>() { new JSON(a_name), new JSON(width), new JSON(height) } );
            if( (bool)result )
            {
                // Refreshes customSize so a later duplicate check or delete sees the new size.
                GetCustomPaperSizes();

                return LocalizedText.StringTable.Get(588);
            }

            return LocalizedText.StringTable.Get(606);
        }

		[JsonRpcMethodAttribute("", "")]
		public string DeleteCustomPaperSize(string a_name)
		{
            // Looks the name up in the cached listing to learn its unit, since the name sent over
            // the bridge needs the unit suffix.
            foreach (JsonValue s in customSize)
            {
                if ((string)s[ LocalizedText.StringTable.Get(278) ] == a_name)
                {
                    string unit = "";
                    if ((string)s[ LocalizedText.StringTable.Get(496) ] == LocalizedText.StringTable.Get(434))
                    {
                        unit = LocalizedText.StringTable.Get(542);
                    }

                    JsonValue result = mBus.JCall( LocalizedText.StringTable.Get(620), new List<JSON>() { new JSON(a_name + unit) } );
                    if( (bool)result )
                    {
                        // GetCustomPaperSizes replaces customSize with a new array. The immediate
                        // return keeps the loop from continuing after the refresh.
                        GetCustomPaperSizes();

                        return LocalizedText.StringTable.Get(588);
                    }
                }
            }
            // Returned both when the name is not in the cache and when every matching bridge call
            // fails.
            return LocalizedText.StringTable.Get(606);
        }

        [JsonRpcMethodAttribute("", "")]
		public string EnumForms(string formType="all")
		{
            // Passed straight through to the bridge; formType defaults to "all".
            JsonValue result = mBus.JCall( LocalizedText.StringTable.Get(666), new List<JSON>() { new JSON(formType) } );
            return (string)result;
        }

		[JsonRpcMethodAttribute("", "")]
		public string DocumentProperties()
		{
			if (mPrinterName != null)
			{
                // The bridge result is ignored, so success is reported whenever a printer name is
                // set.
                mBus.JCall( LocalizedText.StringTable.Get(710), new List<JSON>() { new JSON(mPrinterName) } );
				return LocalizedText.StringTable.Get(588);
			}
			return LocalizedText.StringTable.Get(606);
		}

        [JsonRpcMethodAttribute("", "")]
		public string EnumPorts()
		{
            JsonValue result = mBus.JCall( LocalizedText.StringTable.Get(772), new List<JSON>() );
            return (string)result;
        }

        [JsonRpcMethodAttribute("", "")]
		public string CreatePort(string portInfo)
		{
            // Fetches the current port list so that an existing port is not created again.
            string portsStr =  EnumPorts();

            JsonValue obj = JsonValue.parse(portInfo);
            string portName = (string)obj[ LocalizedText.StringTable.Get(816) ];
            // An existing port returns the same entry as a successful creation, so callers cannot
            // tell the two outcomes apart.
            if (JsonValue.parse(portsStr).Exists(portName))
            {
                // すでに存在するので作成しない
                return LocalizedText.StringTable.Get(836);
            }

            else
            {
                JsonValue bRc = mBus.JCall( LocalizedText.StringTable.Get(848), new List<JSON>() { new JSON(portInfo) } );
                if (!(bool)bRc)
                {
                    // 作成に失敗
                    return LocalizedText.StringTable.Get(130);
                }
                // 作成に成功
                return LocalizedText.StringTable.Get(836);
            }
        }

        [JsonRpcMethodAttribute("", "")]
		public string DeletePort(string portName)
		{
            // Deletion is left entirely to the bridge; only its boolean result is checked.
            JsonValue bRc = mBus.JCall( LocalizedText.StringTable.Get(894), new List<JSON>() { new JSON(portName) } );
            if (!(bool)bRc)
            {
                // 削除に失敗
                return LocalizedText.StringTable.Get(130);
            }
            // 削除に成功
            return LocalizedText.StringTable.Get(836);
        }

        [JsonRpcMethodAttribute("", "")]
		public string GetPortInfo(string portName)
		{
            JsonValue result = mBus.JCall( LocalizedText.StringTable.Get(940), new List<JSON>() { new JSON(portName) } );
            return (string)result;
        }

		/// <summary>
		/// szClassName is passed as the searcher's scope argument. The port name is rewritten and
		/// quote-escaped, then formatted into the query with szTankName and szKeyName. Returns null
		/// when no object has a property named szParam.
		/// </summary>
		private PropertyData QueryWmiProperty( string szClassName, string szTankName, string szKeyName, string szPortName, string szParam )
		{
			PropertyData retData = null;
            if (szPortName.Contains( LocalizedText.StringTable.Get(988) ))
            {
                szPortName = szPortName.Replace( LocalizedText.StringTable.Get(988), LocalizedText.StringTable.Get(994) );
            }
            // Backslash-escapes single and double quotes so they do not end the quoted value
            // inside the formatted query.
            szPortName = szPortName.Replace("'", "\\'").Replace("\"", "\\\"");

			String query = String.Format(LocalizedText.StringTable.Get(1002), szTankName, szKeyName, szPortName);

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(szClassName, query))
			using (ManagementObjectCollection os = searcher.Get())
			{
				// Every returned object is scanned, and the last one with a matching property
				// wins.
				foreach (ManagementObject mo in os)
				{
					foreach (PropertyData pd in mo.Properties)
					{
						if (pd.Name == szParam)
						{
							retData = pd;
						}
					}
				}
			}

			return retData;
		}

		private bool IsIpAddress(string ip_address)
		{
			return IsIpv4Address(ip_address) || IsIpv6Address(ip_address);
		}

		/// <summary>
		/// The HostName constructor throws on malformed input; the catch turns that into false
		/// instead of an exception.
		/// </summary>
		private bool IsIpv4Address(string ip4)
		{
			bool wk_ret = false;
			try
			{
				var hostName = new Windows.Networking.HostName(ip4);
				if (hostName.Type == Windows.Networking.HostNameType.Ipv4)
				{
					wk_ret = true;
				}
			}
			catch (Exception)
			{
				wk_ret = false;
			}
			return wk_ret;
		}

		/// <summary>
		/// Same approach as IsIpv4Address, but only the IPv6 host type counts.
		/// </summary>
		private bool IsIpv6Address(string ip6)
		{
			bool wk_ret = false;
			try
			{
				var hostName = new Windows.Networking.HostName(ip6);
				if (hostName.Type == Windows.Networking.HostNameType.Ipv6)
				{
					wk_ret = true;
				}
			}
			catch (Exception)
			{
				wk_ret = false;
			}
			return wk_ret;
		}

		[JsonRpcMethodAttribute("", "")]
		public string getPortName()
		{
			// A non-empty cached name returns at once. An unresolved lookup leaves it empty, so
			// WMI is queried again on the next call.
			if (mPortName != "") return mPortName;

			var wk_handler = RenneRa.Handler.GetSessionHandler(mRpcSessionId);
			// The printer name comes from the RPC session handler, not from mPrinterName.
			string printerName = (string)wk_handler.JCall( LocalizedText.StringTable.Get(1084), new object[0] );
			PropertyData pdInf = QueryWmiProperty(	LocalizedText.StringTable.Get(1130), LocalizedText.StringTable.Get(1154), LocalizedText.StringTable.Get(1184), printerName, LocalizedText.StringTable.Get(816));
			if (pdInf != null)
			{
				mPortName = pdInf.Value.ToString();
			}
			return mPortName;
		}

		/// <summary>
		/// First tries the port name itself as an address, then falls back to a WMI lookup keyed by
		/// the full original port name.
		/// </summary>
		public string getIPPortIPAddress(string a_portName)
		{
			string ipaddr = "";
			string left_half = a_portName;
			if (left_half.IndexOf(LocalizedText.StringTable.Get(1196)) == 0)
			{
		 		// When the name starts with entry 1196, its first three characters are dropped
		 		// before the address test.
		 		left_half = a_portName.Substring(3);
			}
			if (IsIpAddress(left_half)) { ipaddr = left_half; }
			if (ipaddr == "")
			{
				PropertyData pdInf = QueryWmiProperty(LocalizedText.StringTable.Get(1130), LocalizedText.StringTable.Get(1206), LocalizedText.StringTable.Get(1184), a_portName, LocalizedText.StringTable.Get(1254));
				if (pdInf != null)
				{
					ipaddr = pdInf.Value.ToString();
				}
			}
			return ipaddr;
		}

		private string GetLocationIPAddress( string szPortName )
		{
			string ipaddr = "";

			// Only ports that getPortType classifies with entry 1280 are looked up; any other type
			// returns an empty string.
			if (getPortType(szPortName) == LocalizedText.StringTable.Get(1280))
			{
				PropertyData pdInf = QueryWmiProperty(LocalizedText.StringTable.Get(1290), LocalizedText.StringTable.Get(1330), LocalizedText.StringTable.Get(1184), szPortName, LocalizedText.StringTable.Get(1372));
				if (pdInf != null)
				{
					string location = pdInf.Value.ToString();
					// A value that is not an absolute URI, or whose host is a name rather than an
					// address, yields an empty string.
					Uri wk_Location;
					if (Uri.TryCreate(location, UriKind.Absolute, out wk_Location) && IsIpAddress(wk_Location.Host)) { ipaddr = wk_Location.Host; }
				}
			}
			return ipaddr;
		}

		[JsonRpcMethodAttribute("", "")]
		public string getPortIPAddress(string a_portName)
		{
			string ipaddr = "";

			// The port-name and port-record lookup comes first; the location lookup runs only when
			// that finds nothing.
			ipaddr = getIPPortIPAddress(a_portName);

			if (ipaddr == "")
			{
				ipaddr = GetLocationIPAddress( a_portName );
			}

			return ipaddr;
		}

		private bool IsNetworkPrinter()
		{
			bool bOnline = false;
			var wk_handler = RenneRa.Handler.GetSessionHandler(mRpcSessionId);
			string printerName = (string)wk_handler.JCall( LocalizedText.StringTable.Get(1084), new object[0] );
			// The WMI property value is cast directly to bool; a missing property yields false.
			PropertyData pdInf = QueryWmiProperty(LocalizedText.StringTable.Get(1130), LocalizedText.StringTable.Get(1154), LocalizedText.StringTable.Get(1184), printerName, LocalizedText.StringTable.Get(1394));
			if (pdInf != null)
			{
				bOnline = (bool)pdInf.Value;
			}
			return bOnline;
		}

		[JsonRpcMethodAttribute("", "")]
		public string getPortType(string a_portName)
		{
			string portType = "";
			// An empty name is rejected with a JSON-RPC error rather than classified.
			if (a_portName == "") throw new JsonRpcException(-32000, LocalizedText.StringTable.Get(1412), null);
			// Prefix tests run on the upper-cased name, so the match ignores case. Branch order
			// matters: the first match wins.
			string wk_port = a_portName.ToUpper();
            if (wk_port.IndexOf(LocalizedText.StringTable.Get(1458)) == 0)
			{
                portType = LocalizedText.StringTable.Get(1458);
            }
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1468)) == 0)
            {
                portType = LocalizedText.StringTable.Get(1468);
			}
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1478)) == 0)
            {
                // This prefix maps to a different entry than the one it matched.
                portType = LocalizedText.StringTable.Get(1492);
			}
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1504)) == 0)
            {
                portType = LocalizedText.StringTable.Get(1504);
            }
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1514)) == 0)
            {
                portType = LocalizedText.StringTable.Get(1280);
            }
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1526)) == 0 || wk_port.IndexOf(LocalizedText.StringTable.Get(1536)) == 0)
			{
                portType = LocalizedText.StringTable.Get(1546);
			}
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1568)) == 0)
			{
                portType = LocalizedText.StringTable.Get(1580);
			}
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1590)) == 0 || wk_port.IndexOf(LocalizedText.StringTable.Get(1606)) == 0)
            {
                portType = LocalizedText.StringTable.Get(1622);
			}
            else if (IsIpv4Address(getIPPortIPAddress(a_portName)))
			{
                portType = LocalizedText.StringTable.Get(1638);
			}
            else if (IsIpv6Address(getIPPortIPAddress(a_portName)))
			{
                portType = LocalizedText.StringTable.Get(1652);
			}
            else if (wk_port.IndexOf(LocalizedText.StringTable.Get(1664)) != -1)
            {
                portType = LocalizedText.StringTable.Get(1670);
            }
            else if (IsNetworkPrinter() && wk_port.IndexOf(LocalizedText.StringTable.Get(994)) != 0)
            {
                portType = LocalizedText.StringTable.Get(1680);
            }
            else
            {
                portType = LocalizedText.StringTable.Get(1690);
			}
			return portType;
		}

        [JsonRpcMethodAttribute("", "")]
        public bool openedFromCPanel( string handle )
        {
            // The handle is forwarded unchanged, and the bridge's result is cast straight to bool.
            return (bool)mBus.JCall( LocalizedText.StringTable.Get( 1704 ), new List<JSON>() { new JSON(handle) } );
        }
	}
}
