/*
 * Lists printers and queries a single printer's port and transport through Windows device
 * enumeration. GetAllSupportedPrinters builds a JSON array of display names. It first keeps
 * devices whose container reports an online state. If none qualify, it falls back to names that
 * match a configured value. The overload taking a property bag stores that JSON string in the bag.
 * GetPrinterPortName and IsNetworkPrinter each run a query for one printer name and read a
 * property from the first match only, returning an empty string or false when nothing matches.
 */
using Windows.Devices.Enumeration;
using Windows.Devices.Enumeration.Pnp;

using Microsoft.Samples.Printing.PrinterExtension.Types;

using System;
using System.Threading.Tasks;

using JBusType;

using FW5SDK;

namespace BiDiPrinterSdk
{
    public sealed partial class DeviceAppHelper
    {
        /// <summary>
        /// Get all supported printers.
        /// </summary>
        public async Task<bool> GetAllSupportedPrinters(
            IPrinterPropertyBag a_propbag)
        {
            var list = await GetAllSupportedPrinters();

            // The JSON array text is stored under the "pnstr" key, and the method returns true
            // whenever the query completes without throwing.
            a_propbag.SetString("pnstr", list);

            return true;
        }

        /// <summary>
        /// Get all supported printers.
        /// </summary>
        public async Task<string> GetAllSupportedPrinters()
        {
            // type str
            const string DEVINFOID_NAME = "System.ItemNameDisplay";

            // type guid
            const string DEVINFOID_PRINTERID = "{783C557D-00A5-48F2-85F0-7027B78A5AAD} 2";

            // Starts empty; both passes below append names to it, and its stringified form is the
            // return value.
            JsonValue list = new JsonValue(json_t.Array);

            var deviceInfoCollection =
                await DeviceInformation.FindAllAsync(PrinterDeviceInterfaceId,
                    new[] { DEVINFOID_PRINTERID, DEVINFOID_NAME });

            foreach (var deviceInfo in deviceInfoCollection)
            {
                var name = (deviceInfo.Properties[DEVINFOID_NAME]
                    as string);

                // Double-check that the device is available.
                var GuidString = "{1394B4FE-27EE-4A42-A52B-31B2D1D181A5} 2";
                // The printer-id property value, converted to text, serves as the container id for
                // the lookup below.
                var deviceId = deviceInfo.Properties[DEVINFOID_PRINTERID].ToString();
                string[] deviceIdProperties = new[] { GuidString };

                // The device id is the container id passed here.
                var device = await PnpObject.CreateFromIdAsync(
                    PnpObjectType.DeviceContainer,
                    deviceId,
                    deviceIdProperties);

                var devicePrinterOnLine = "System.Devices.Printer.OnLine";
                // The container property is read as a string array of states. A device is listed
                // only when an entry equals the online state text, and its name is appended once
                // per matching entry.
                var states = (string[])device.Properties[GuidString];
                if (null != states)
                {
                    for (int i = 0; i < states.Length; i++)
                    {
                        if (states[i].Equals(devicePrinterOnLine))
                        {
                            list.push_back(name);
                        }

                    }
                }
            }

            // This fallback runs only when no device passed the online check, and it walks the
            // same collection again.
            if (list.Count() == 0)
            {
                for (int i = 0; i < deviceInfoCollection.Count; ++i)
                {
                    var deviceInfo = deviceInfoCollection[i];

                    var name = (deviceInfo.Properties[DEVINFOID_NAME]
                        as string);

                    var modelName = (deviceInfo.Properties[DEVINFOID_NAME]
                        as string);

                    // Both name and modelName come from the display-name property, so a device is
                    // added when its display name equals the configured "ChecklanguageCode" value.
                    if (modelName == (string)AppConfig.get("ChecklanguageCode"))
                    {
                        list.push_back(name);
                    }
                }
            }

            return list.stringify(false);
        }


        /// <summary>
        /// Get back the Port name for given printer
        /// </summary>
        /// <param name="a_printerName"></param>
        public async Task<string> GetPrinterPortName(string a_printerName)
        {
            var aep = "";
            var aqsFilter = "System.Devices.Aep.PrinterName:=\"" + a_printerName + "\"";

            string[] requestedProperties = { PrinterPortID };

            var deviceInfoCollection = await DeviceInformation.FindAllAsync(aqsFilter,
                requestedProperties);

            if (deviceInfoCollection.Count > 0)
            {
                // With several matches only the first is used, and a property value that is not a
                // string yields null.
                aep = (deviceInfoCollection[0].Properties[PrinterPortID] as string);
            }

            return aep;
        }

        /// <summary>
        /// Check if the printer is a network printer or not
        /// </summary>
        /// <param name="a_printerName"></param>
        public async Task<bool> IsNetworkPrinter(string a_printerName)
        {
            bool isNetworkPrinter = false;
            var aqsFilter = "System.Devices.InterfaceClassGuid:=\"{0ecef634-6ef0-472a-8085-5ad023ecbccd}\"" +
                                " AND System.ItemNameDisplay:=\"" + a_printerName + "\"";

            String[] requestedProperties = { PrinterPnPTransportType };

            var devices = await PnpObject.FindAllAsync(PnpObjectType.Device,
                requestedProperties, aqsFilter);

            if (devices.Count > 0)
            {
                var value = (devices[0].Properties[PrinterPnPTransportType]);
                if (value != null)
                {
                    isNetworkPrinter = ((bool)value);
                }
            }

            return isNetworkPrinter;
        }
    }
}
