/*
 * Keeps, as constants of DeviceAppHelper, a printer interface filter and device property names for
 * Windows device queries.
 */
namespace BiDiPrinterSdk
{
    public sealed partial class DeviceAppHelper
    {
        // The printer device interface class.
        const string PrinterDeviceInterfaceId = "System.Devices.InterfaceClassGuid:=\"{0ecef634-6ef0-472a-8085-5ad023ecbccd}\"";

        const string PrinterPortID = "System.DeviceInterface.PrinterPortName";

        const string PrinterPnPTransportType = "System.Devices.Aep.IsNetworkDevice";
    }
}
