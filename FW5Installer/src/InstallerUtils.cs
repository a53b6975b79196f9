using System;
using System.Threading;
using System.IO;
using System.Management;
using System.Diagnostics;
using RenneRa;
using System.ServiceProcess;
using FW5SDK;
using System.Collections.Generic;
using JsonRpcEvents;
using JBusType;
using Version = FW5SDK.Version;
namespace FW5Installer
{
    /* 
        Provides JSON RPC methods to verify, install, and remove printers and corresponding driver information on the user's system
	*/
    public class InstallerUtils : JsonRpcService
    {
        /// <summary>
        /// Driver model name; it is passed as /m to printui and is the key for the bridge lookups
        /// and the WMI driver and printer matches.
        /// </summary>
        private string m_driverName = "";
        /// <summary>
        /// Suffix that starts with a backslash, so it can be appended directly to the executable's
        /// directory to form the shipped INF path.
        /// </summary>
        private string m_driverPath;
        private string m_sessionId;
        /// <summary>
        /// Named mutex acquired by isRunning and held until OnClose releases it.
        /// </summary>
        private System.Threading.Mutex m_mutex;
        /// <summary>
        /// Stays null until GetInstallerState computes a verdict; a "missing" result is returned
        /// without being stored, so that case is re-evaluated on the next call.
        /// </summary>
        private string m_installerState;
        /// <summary>
        /// Session handler used for the RESOLVER, INSTALLER and EVENT calls.
        /// </summary>
        private Handler m_handler;
        private InstallerLogger m_logger;
        private JsonRpcEventClient m_eventClient;

        /// <summary>
        /// Creates an InstallerUtils instance used by the JSON RPC Handler to provide methods for printer and driver installation and removal.
        /// </summary>
        /// <param name="a_driverName">Name of the printer driver</param>
        /// <param name="a_jsonrpcSessionId">Session ID of JSON RPC handler</param>
        /// <returns>InstallerUtils instance</returns>
        public InstallerUtils(string a_driverName, string a_jsonrpcSessionId = "", string a_ns = "INSTALLERUTILS") : base(a_jsonrpcSessionId, a_ns)
        {
            m_sessionId = a_jsonrpcSessionId;
            m_driverName = a_driverName;
            // The handler is looked up by the same session id that is passed to the base service,
            // so RPC calls and handler calls share one session.
            m_handler = Handler.GetSessionHandler(m_sessionId);
            m_logger = InstallerLogger.InstallerLoggerInstance;

            // The OS bitness, not the process bitness, chooses the INF, so a 32-bit installer
            // process on 64-bit Windows still installs the 64-bit driver.
            if (Environment.Is64BitOperatingSystem)
                m_driverPath = "\\Driver\\64bit\\eSc6m.inf";
            else
                m_driverPath = "\\Driver\\32bit\\eSc3m.inf";
            m_eventClient = new JsonRpcEventClient(m_sessionId);
            // Listeners are registered before any RPC method can run, so installer events raised
            // later in setup reach the log.
            addEventListeners();
            // An empty timestamp makes the logger stamp the line with the current local time.
            m_logger.Log("***** SOLVIMEX Printer v4 log *****", String.Empty);	
        }

        private void addEventListeners()
        {
            // Each listed installer event is routed to the same handler, which only logs it;
            // adding an event name here is enough to have it logged.
            m_eventClient.Listen("INSTALLER.ApplyComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.ApplyBegin", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.DetectRelatedBundle", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.DetectPackageComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.DetectRelatedMsiPackage", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.DetectMsiFeature", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.DetectComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.ExecuteMsiMessage", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.ExecuteComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.ExecuteFilesInUse", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.ExecutePackageBegin", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.ExecutePackageComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.PlanBegin", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.PlanPackageComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.PlanPackageBegin", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.PlanMsiFeature", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.PlanComplete", onInstallerEvent);
            m_eventClient.Listen("INSTALLER.SetProperty", onInstallerEvent);
        }

        /// <summary>
        /// Turns one event payload into a single log line. For a payload
        /// {"Event":"PlanBegin","Time":"t","Count":2} it writes "PlanBegin: Count:2 " with "t" as
        /// the timestamp. It always returns true.
        /// </summary>
        private bool onInstallerEvent(JsonValue resultstr)
        {
            // The value arrives as JSON text, so it is cast to string and parsed before its keys
            // can be read.
            JsonValue dict = JsonValue.parse((string)resultstr);
            String timestamp = String.Empty;
            if(dict.ContainsKey("Time"))
                timestamp = (string)dict["Time"];
            String message = String.Empty;
            if(dict.ContainsKey("Event"))
                message = (string)dict["Event"];
            // The separator is added even when there is no Event key, so such lines begin with ":
            // ".
            message = message + ": ";
            foreach(jsonPair jsonpair in dict)
            {
                // Event and Time are already used for the prefix and the timestamp, so only the
                // remaining keys are appended, each stringified without formatting.
                if(jsonpair.key != "Event" && jsonpair.key != "Time")
                    message = message + jsonpair.key + ":" + jsonpair.value.stringify(false) + " ";
            }
            m_logger.Log(message, timestamp);
            return true;
        }

        /// <summary>
        /// Returns an array of the device-names that the user has printers for on the system
        /// </summary>
        /// <param name="none"></param>
        /// <returns>json array of matching devicenames {1, 2}, {} if none</returns>
        [JsonRpcMethod]
        public string getPrinterList()
        {
            JBusCore.JBusBridge bridge = new JBusCore.JBusBridge("XXXX");
            // The bridge returns JSON text; removePrinter and isPrinterInstalled parse it as an
            // array of printer names.
            return (string)bridge.JCall("JBUSPRINTINSTALLER.getPrinterList", new List<JSON>() { new JSON(m_driverName)});
        }

        /// <summary>
        /// Returns the current state of the installer
        /// </summary>
        /// <param name="none"></param>
        /// <returns>install, upgrade, downgrade, uninstall or missing</returns>
        [JsonRpcMethod]
        public string GetInstallerState()
        {
            // Only the first successful evaluation does the work; later calls return the cached
            // verdict even if the system has changed since.
            if(m_installerState != null)
                return m_installerState;
            string driverState = "Absent";
            Process process = Process.GetCurrentProcess();
            string infPath = Path.GetDirectoryName(process.MainModule.FileName) + m_driverPath;
            Version fileVersion = getVersionFromINF(infPath);
            m_logger.Log("Installed driver version: " + fileVersion.ToString(), String.Empty);
            JBusCore.JBusBridge bridge = new JBusCore.JBusBridge("XXXX");
            string driverStoreInfPath = (string)bridge.JCall("JBUSPRINTINSTALLER.getDriverStoreInfPath", new List<JSON>() { new JSON(m_driverName) });
            Version driverVersion = getVersionFromINF(driverStoreInfPath);
            m_logger.Log("Existing driver version: " + driverVersion.ToString(), String.Empty);
            if(driverVersion.ToString() == "0.0.0.0")
            {
                driverState = "Absent";
            }
            else if(fileVersion > driverVersion)
            {
                driverState = "Upgrade";
            }
            else if(fileVersion < driverVersion)
            {
                driverState = "Downgrade";
            }
            else
            {
                driverState = "Present";
            }
            
            // A missing shipped INF overrides every result above, whatever the driver store holds.
            if(fileVersion.ToString() == "0.0.0.0")
            {
                driverState = "missing";
            } 
            m_logger.Log("Driver State: " + driverState, String.Empty); 
    
            JsonValue printerNames = JsonValue.parse((string)m_handler.JCall("RESOLVER.getResource","installer:///PrinterName"));
            bool printerState = true;
            // printerState ends up true only when every configured printer name is installed; with
            // no configured names it stays true.
            for(int i=0;i<printerNames.Count();i++)
            {
                printerState = isPrinterInstalled((string)printerNames[i]) && printerState;
            }
            // The package state is read only for logging; it plays no part in the verdict.
            string packageState = (string)JsonValue.parse((string)m_handler.JCall("INSTALLER.GetPackageState"))["Driver"];
            string launchAction = (string)m_handler.JCall("INSTALLER.GetLaunchAction");
            m_logger.Log("Package state: " + packageState, string.Empty);  
            m_logger.Log("Launch state: " + launchAction, string.Empty); 

            // An uninstall launch action takes priority over every version comparison.
            if(launchAction == "uninstall")
                m_installerState = "uninstall";
            else if(driverState == "Absent" || driverState == "Upgrade" || driverState == "Downgrade")
            {
                if(driverState == "Upgrade")
                    m_installerState = "upgrade";
                else if(driverState == "Downgrade")
                    m_installerState = "downgrade";
                else
                    m_installerState = "install";
            }
            else if (driverState == "Present" && !printerState)
                m_installerState = "install";
            else if (driverState == "missing")
            {
                m_logger.Log("Cannot install, driver package not available", String.Empty);
                // Returned without caching, so a later call checks again.
                return "missing";
            }
           else
                m_installerState = "uninstall";
            m_logger.Log("Installation Type:" + m_installerState, String.Empty);
            return m_installerState;
		}

        private Version getVersionFromINF(string a_infPath)
        {
            try
            {
                using (StreamReader sr = new StreamReader(a_infPath))
                {
                    while (!sr.EndOfStream)
                    {
                        string lineStr = sr.ReadLine();
                        if (lineStr.StartsWith("DriverVer="))
                        {
                            return new Version(lineStr.Substring(lineStr.IndexOf(",") + 1));
                        }
                    }
                }
            } catch { }
            return new Version(0,0,0,0); // INF file (or version info) is missing
        }

        /// <summary>
        /// Installs the driver onto the system
        /// </summary>
        /// <param Name="none"></param>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        public bool installDriver()
        {
			// Emits a progress event before the work starts so that listeners can show which
			// driver is being installed.
			m_handler.JCall("EVENT.Emit", "INSTALLERUTILS.installingDriver", m_driverName);
            Process process = Process.GetCurrentProcess();
            string infPath = Path.GetDirectoryName(process.MainModule.FileName) + m_driverPath;
            if(!(bool)m_handler.JCall("RESOLVER.exists", "file://" + infPath))
                return false;
            // rundll32 is taken from the system directory rather than found through PATH.
            string printUIPath = string.Format(@"{0}\\rundll32.exe", System.Environment.SystemDirectory);
            // /ia installs the printer driver from the INF given with /f, for the model named with
            // /m.
            string arguments = string.Format ("printui.dll PrintUIEntry /ia /f \"{0}\" /m \"{1}\"", infPath, escapeArgument(m_driverName));
            // The exit code is ignored; success is judged afterwards from what WMI and the driver
            // store report.
            runCommand (printUIPath, arguments);
			
            // This relies on GetInstallerState having run earlier in the session; otherwise
            // m_installerState is null and only the WMI check below applies.
            if(m_installerState == "upgrade")
            {
                Version fileVersion = getVersionFromINF(infPath);
                JBusCore.JBusBridge bridge = new JBusCore.JBusBridge("XXXX");
                string driverStoreInfPath = (string)bridge.JCall("JBUSPRINTINSTALLER.getDriverStoreInfPath", new List<JSON>() { new JSON(m_driverName) });
                Version driverVersion = getVersionFromINF(driverStoreInfPath);
                // An upgrade counts as done only when the driver store now holds exactly the
                // shipped INF version; the versions are compared as strings.
                if(fileVersion.ToString() == driverVersion.ToString() && isDriverInstalled())
                    return true;
                else
                    return false;
            }
            else
                return isDriverInstalled();
        }

        /// <summary>
        /// Adds a printer on the system with the specified name
        /// </summary>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        public bool installPrinter()
        {
            Process process = Process.GetCurrentProcess();
            string infPath = Path.GetDirectoryName(process.MainModule.FileName) + m_driverPath;
            // Without the shipped INF nothing can be installed, so the method fails before
            // touching any printer.
            if(!(bool)m_handler.JCall("RESOLVER.exists", "file://" + infPath))
                return false;
            bool state = true;
            JsonValue printerNames = JsonValue.parse((string)m_handler.JCall("RESOLVER.getResource","installer:///PrinterName"));
            JsonValue ports = JsonValue.parse((string)m_handler.JCall("RESOLVER.getResource","installer:///PortName"));
            // Printers pair with ports by index. When there are fewer ports than printers, the
            // later printers reuse the last port read, so 3 printers with 2 ports put the third on
            // ports[1].
            string portName = (string)ports[0];
            
			JBusCore.JBusBridge bridge = new JBusCore.JBusBridge("XXXX");
            // The current default printer is read first, so the setDefaultPrinter call below
            // restores it unless a newly installed first printer replaces it.
            string defaultPrinterName = (string)bridge.JCall("JBUSPRINTINSTALLER.getDefaultPrinter", new List<JSON>() {});
            
            for(int i=0;i<printerNames.Count();i++)
            {
                string printerName = (string)printerNames[i];
                if(i < ports.Count())
                    portName = (string)ports[i];
                m_handler.JCall("EVENT.Emit", "INSTALLERUTILS.installingPrinter", printerName);
                // Printers that already exist are skipped and leave state unchanged.
                if(isPrinterInstalled(printerName))
                    state = state && true;
                else
                {
                    string printUIPath = string.Format(@"{0}\\rundll32.exe", System.Environment.SystemDirectory);
                    // /if installs a printer from the INF, /b names it, /r sets its port and /m
                    // the driver model, /u reuses an already installed driver and /z keeps the
                    // printer from being shared automatically.
                    string arguments = string.Format ("printui.dll PrintUIEntry /u /if /f \"{0}\" /z /m \"{1}\" /b \"{2}\" /r \"{3}\"", infPath, escapeArgument(m_driverName), escapeArgument(printerName), escapeArgument(portName));
                    state = (runCommand (printUIPath, arguments) == 0) && state;
                    if((string)m_handler.JCall("RESOLVER.getResource","installer:///SetAsDefaultPrinter") == "Y")
                    {
                        // Only the first configured printer can become the default, and only when
                        // this call has just installed it.
                        if(i == 0)
                        {
                            defaultPrinterName = printerName;
                        }
                    }
                }
            }

            // The default printer is set on every run, even when no printer was installed, and its
            // result is combined with the install results.
            state = (bool)bridge.JCall("JBUSPRINTINSTALLER.setDefaultPrinter", new List<JSON>() { new JSON(defaultPrinterName) }) && state;
          
            return state;
        }

        /// <summary>
        /// Writes a message to the installer log file
        /// </summary>
        /// <param Name="string of the message"></param>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        private bool Log(string msg)
        {
            // Always reports success; the logger swallows its own write errors.
            m_logger.Log(msg, string.Empty);
            return true;
        }

         /// <summary>
        /// Removes the printer from the system
        /// </summary>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        public bool removePrinter()
        {
            JsonValue printers = JsonValue.parse(getPrinterList());
            // With no printers found, the method reports failure rather than success.
            if(printers.Count() == 0)
                return false;
            bool state = true;
            foreach(JsonValue printerName in printers)
            {
                m_handler.JCall("EVENT.Emit", "INSTALLERUTILS.removingPrinter", printerName);
                JBusCore.JBusBridge bridge = new JBusCore.JBusBridge("XXXX");
                // Every printer is attempted even after a failure; state is false if any removal
                // returned false.
                state = (bool)bridge.JCall("JBUSPRINTINSTALLER.removePrinter", new List<JSON>() { new JSON((string)printerName) }) && state;
            }
            return state;
		}
           
		/// <summary>
        /// Removes the driver from the system
        /// </summary>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        public bool removeDriver()
        {
            m_handler.JCall("EVENT.Emit", "INSTALLERUTILS.removingDriver", m_driverName);
            using (ServiceController scSpooler = new ServiceController("Spooler"))
            {
                // The spooler is always cycled, or started once stopped, before removal, presumably
                // to release files held by the driver; WaitForStatus blocks until the state is reached.
                if (scSpooler.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped) || scSpooler.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StopPending))
                {
                    scSpooler.WaitForStatus(ServiceControllerStatus.Stopped);
                    scSpooler.Start();
                    scSpooler.WaitForStatus(ServiceControllerStatus.Running);
                }
                else
                {
                    scSpooler.Stop();
                    scSpooler.WaitForStatus(ServiceControllerStatus.Stopped);
                    scSpooler.Start();
                    scSpooler.WaitForStatus(ServiceControllerStatus.Running);
                }
            }
            // If WMI no longer lists the driver, removal counts as done.
            if (isDriverInstalled())
            {
                JsonValue printers = JsonValue.parse(getPrinterList());
                // Driver removal is attempted only once no printers are listed; while printers
                // remain, the method falls through and returns true without removing the driver.
                if(printers.Count() == 0)
                {

                    bool state = true;

                    JBusCore.JBusBridge bridge = new JBusCore.JBusBridge("XXXX");
                    state = (bool)bridge.JCall("JBUSPRINTINSTALLER.removeDriver", new List<JSON>() { new JSON(m_driverName) });
                    // The driver can still be listed after the removal call, for example while
                    // printers still refer to it; the WMI scan below decides whether that still
                    // counts as success.
                    if (isDriverInstalled())
                    {
                        using (ManagementObjectSearcher itemSearcher = new ManagementObjectSearcher(
                            "SELECT * from Win32_Printer"))
                        using (ManagementObjectCollection printerObjects = itemSearcher.Get())
                        {
                            // Get the results in the form of a collection, usually returns a ManagementObject
                            foreach (ManagementObject queryObj in printerObjects)
                            {
                                try
                                {
                                    // Printers whose DriverName cannot be read are skipped instead
                                    // of failing the whole scan.
                                    queryObj.GetPropertyValue("DriverName");
                                }
                                catch
                                {
                                    continue;
                                }
                                if (queryObj.GetPropertyValue("DriverName").ToString() == m_driverName)
                                {
                                    // Names containing a backslash, such as \\server\queue
                                    // connections, leave state as it is; a local printer still
                                    // using the driver makes the removal fail.
                                    if (queryObj.GetPropertyValue("Name").ToString().Contains("\\"))
                                    {
                                        state = state && true;
                                    }
                                    else
                                        state = false;
                                }
                            }
                        }
                    }
                    return state;
                }
            }
            return true;
        }

        /// <summary>
        /// Queries WMI for the installed printer drivers and reports whether any driver name begins
        /// with m_driverName. Win32_PrinterDriver names carry further comma-separated fields after
        /// the model name, hence the prefix match; a driver whose name merely begins with the same
        /// text also matches.
        /// </summary>
        private bool isDriverInstalled()
        {
            ManagementScope scope = new System.Management.ManagementScope(ManagementPath.DefaultPath); // machine scope
            scope.Connect();

            ObjectQuery query = new System.Management.ObjectQuery("SELECT * from Win32_PrinterDriver");

            using (ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection drivers = searcher.Get())
            {
                foreach (ManagementObject queryObj in drivers)
                {
                    if (queryObj.GetPropertyValue("Name").ToString().StartsWith(m_driverName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each call asks the bridge for the full printer list again, so checking N printers makes
        /// N bridge calls.
        /// </summary>
        private bool isPrinterInstalled(string printerName)
        {
            string printersJSON = getPrinterList();
            if (printersJSON.Length == 0)
                return false;
            JsonValue printers = JsonValue.parse(printersJSON);
            if (printers.Count() > 0 && printers.Exists(printerName))
                return true;
            return false;
        }

        /// <summary>
        /// Removes double quotes so a name cannot end the quoted printui argument early; null is
        /// returned unchanged.
        /// </summary>
        private static string escapeArgument(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Runs the command without a window and blocks until it exits. The result is the process
        /// exit code, or -1 when starting or waiting throws.
        /// </summary>
        private int runCommand(String fileName, String arguments)
        {
            using (Process proc = new System.Diagnostics.Process(){
                StartInfo = new System.Diagnostics.ProcessStartInfo(){
                    WindowStyle = ProcessWindowStyle.Hidden, // never showing, even with UseShellExecute=false
		            RedirectStandardOutput = true, 
                    RedirectStandardError = true,
                    UseShellExecute = false, 
                    CreateNoWindow = true,
                    Verb = "runas",
                    FileName = fileName,
                    Arguments = arguments
                    }
                })
            {
                try
                {
                    proc.Start();
                    proc.WaitForExit();
                }
                catch
                {
                    return -1;
                }
                return proc.ExitCode;
            }
		}

        /// <summary>
        /// Checks to see if the installer is running
        /// </summary>
        /// <param Name="none"></param>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        public bool isRunning()
        {
            string state = (string)m_handler.JCall("INSTALLER.GetLaunchDisplay");
            // In embedded display mode no single-instance check is made and no mutex is taken.
            if(state == "embedded")
                return false;
            bool createdNew;
            // Requesting initial ownership of the named mutex tells whether another process
            // already created it; createdNew false means another instance holds the name. The
            // mutex is kept in a field so it stays alive until OnClose.
            m_mutex = new System.Threading.Mutex(true, "608E9AE0-E71B-4897-91C7-26A5FF8DB583", out createdNew);
            return !createdNew;
        }

        /// <summary>
        /// Executes actions on close
        /// </summary>
        /// <param Name="none"></param>
        /// <returns>true/false</returns>
        [JsonRpcMethod]
        private bool OnClose()
        {
            if (m_mutex != null)
            {
                // Closing the handle lets a later instance create the named mutex anew; setting
                // the field to null lets a second OnClose call do nothing.
                m_mutex.Close();
                m_mutex = null;
            }

            return true;
        }
    }
}
