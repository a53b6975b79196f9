using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BurnStub;
using FW5Installer;
using FW5SDK;
using JBusStub;
using JBusType;
using JsonRpcEvents;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using RenneRa;
using Xunit;

[assembly: BootstrapperApplication(typeof(Systems.Tests.TestApplication))]

namespace Systems.Tests
{
    /// <summary>
    /// The smallest bootstrapper application: TAP.Installer.App holds WPF fields, which Mono can't load.
    /// </summary>
    public class TestApplication : BootstrapperApplication
    {
        /// <summary>
        /// Left empty because the tests drive the application through the engine and the session's
        /// RPC calls, not through Run.
        /// </summary>
        protected override void Run() { }
    }

    public class InstallerTests
    {
        /// <summary>
        /// Two tests read back log lines from this file. It grows across tests and runs, so they
        /// check it with Contains rather than exact text.
        /// </summary>
        static string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLVIMEX V4 Printer.log");

        /// <summary>
        /// As Installer.Initialize joins them: the installer service on the engine's application,
        /// its scheme on the session's resolver, and the utilities.
        /// </summary>
        static BurnEngine Start(string a_sid, LaunchAction a_action, List<string> a_heard)
        {
            // Creates the folder first, so a write to LogFile does not fail on a machine where it
            // does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            var engine = new BurnEngine();
            engine.Variables["InstallFolder"] = "/opt/app/";
            // Target refers to InstallFolder in brackets, and the scheme test reads it back
            // formatted: "[InstallFolder]bin" with InstallFolder "/opt/app/" gives "/opt/app/bin".
            engine.Variables["Target"] = "[InstallFolder]bin";
            engine.Variables["PrinterName"] = "[\"P-wix\"]";
            // Driver is added first, so engine.Packages[0] is the package the install test expects
            // to go from Absent to Present.
            engine.Packages.Add(new KeyValuePair<string, PackageState>("Driver", PackageState.Absent));
            engine.Packages.Add(new KeyValuePair<string, PackageState>("Tools", PackageState.Present));
            // The action and display given here come back from GetLaunchAction and
            // GetLaunchDisplay as "install" and "full".
            BootstrapperApplication ba = engine.Load(a_action, Display.Full);
            var events = new JsonRpcEventClient(a_sid, "INSTALLER");
            foreach (string name in new[] { "DetectPackageComplete", "PlanComplete", "ExecutePackageBegin", "ApplyComplete", "SetProperty" })
                events.Listen(name, v => { lock (a_heard) a_heard.Add(name + " " + (string)v); return true; });
            var installer = new WixInstaller(ba, a_sid, "INSTALLER");
            new UrlResolver(a_sid, "RESOLVER").AddScheme(new WiXScheme(installer));
            // Lets the engine finish the work started by Load before Start returns. The install
            // test then counts two DetectPackageComplete events, one per package added above.
            engine.WaitIdle();
            return engine;
        }

        [Fact]
        public void InstallerRpcDrivesTheEngine()
        {
            string sid = Guid.NewGuid().ToString();
            var heard = new List<string>();
            BurnEngine engine = Start(sid, LaunchAction.Install, heard);
            Handler h = Handler.GetSessionHandler(sid);

            Assert.Equal("{\"Driver\":\"Absent\",\"Tools\":\"Present\"}", (string)h.JCall("INSTALLER.GetPackageState"));
            Assert.Equal(2, (int)h.JCall("INSTALLER.GetPackageCount"));
            Assert.Equal("install", (string)h.JCall("INSTALLER.GetLaunchAction"));
            Assert.Equal("full", (string)h.JCall("INSTALLER.GetLaunchDisplay"));
            // Apply before any Plan gives false, and so does Plan with an action name it does not
            // know.
            Assert.False((bool)h.JCall("INSTALLER.Apply"));
            Assert.False((bool)h.JCall("INSTALLER.Plan", "sideways"));

            // Plan accepts "Install" here, and lowercase "uninstall" and "repair" elsewhere in
            // these tests.
            Assert.True((bool)h.JCall("INSTALLER.Plan", "Install"));
            // Waits for planning to end so Apply works on a finished plan.
            engine.WaitIdle();
            Assert.True((bool)h.JCall("INSTALLER.Apply"));
            engine.WaitIdle();
            // A successful apply reports its result as the text "0".
            Assert.Equal("0", (string)h.JCall("INSTALLER.GetResult"));
            Assert.Equal(PackageState.Present, engine.Packages[0].Value);
            Assert.Equal(2, heard.FindAll(e => e.StartsWith("DetectPackageComplete ")).Count);
            // Result "None" in the event data means the package was left to run; the cancelled
            // uninstall below reports "Cancel" instead.
            Assert.Contains(heard, e => e.StartsWith("ExecutePackageBegin ") && e.Contains("\"PackageId\":\"Driver\",\"Result\":\"None\""));
            Assert.Contains(heard, e => e.StartsWith("ApplyComplete ") && e.Contains("\"Status\":0"));

            // Cancel is set before the next Plan and Apply. That Apply therefore ends with
            // E_USEREXIT, and Driver stays Present.
            Assert.True((bool)h.JCall("INSTALLER.Cancel"));
            h.JCall("INSTALLER.Plan", "uninstall");
            engine.WaitIdle();
            h.JCall("INSTALLER.Apply");
            engine.WaitIdle();
            Assert.Equal(BurnEngine.E_USEREXIT.ToString(), (string)h.JCall("INSTALLER.GetResult"));
            Assert.Equal(PackageState.Present, engine.Packages[0].Value);
            Assert.Contains(heard, e => e.StartsWith("ExecutePackageBegin ") && e.Contains("\"Result\":\"Cancel\""));
        }

        [Fact]
        public void PackageDataIsReadBesideTheAssembly()
        {
            string sid = Guid.NewGuid().ToString();
            Start(sid, LaunchAction.Install, new List<string>());
            Handler h = Handler.GetSessionHandler(sid);
            // The data file is looked for beside the WixInstaller assembly. It is deleted first so
            // the first request fails.
            string data = Path.Combine(Path.GetDirectoryName(typeof(WixInstaller).Assembly.Location), "BootstrapperApplicationData.xml");
            File.Delete(data);
            // Sent through Handle as a raw request so the error response can be read as data: code
            // -32000 while the file is missing.
            JsonValue res = h.Handle(JsonValue.parse("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"INSTALLER.GetPackageData\",\"params\":[]}"));
            Assert.Equal(-32000, (int)res["error"]["code"]);
            File.WriteAllText(data, "<BootstrapperApplicationData><WixPackageProperties Package=\"Driver\"/></BootstrapperApplicationData>");
            try
            {
                // The space before "/>" shows the file is parsed and written out again, not
                // returned byte for byte.
                Assert.Equal("<BootstrapperApplicationData><WixPackageProperties Package=\"Driver\" /></BootstrapperApplicationData>", (string)h.JCall("INSTALLER.GetPackageData"));
            }
            finally
            {
                // Deleted in finally so later tests and runs start without the file.
                File.Delete(data);
            }
        }

        [Fact]
        public async Task InstallerSchemeReadsAndWritesVariables()
        {
            string sid = Guid.NewGuid().ToString();
            var heard = new List<string>();
            BurnEngine engine = Start(sid, LaunchAction.Install, heard);
            Handler h = Handler.GetSessionHandler(sid);

            Assert.Equal("/opt/app/bin", (string)h.JCall("RESOLVER.getResource", "installer:///Target"));
            Assert.Equal("[\"P-wix\"]", (string)h.JCall("RESOLVER.getResource", "installer:///PrinterName"));
            // A variable the engine does not have reads as an empty string.
            Assert.Equal("", (string)h.JCall("RESOLVER.getResource", "installer:///Nope"));

            Assert.True((bool)h.JCall("RESOLVER.setResource", "installer:///Target", "/srv/x"));
            Assert.Equal("/srv/x", engine.Variables["Target"]);
            // The SetProperty event carries the new value as JSON, where "/" is written "\/";
            // hence "\\/srv\\/x" in the C# literal.
            Assert.Contains(heard, e => e.StartsWith("SetProperty ") && e.Contains("\"Target\":\"\\/srv\\/x\""));
            h.JCall("RESOLVER.setResource", "installer:///Nope", "v");
            // Setting an unknown variable does not create it.
            Assert.False(engine.Variables.ContainsKey("Nope"));

            // A second installer service on the same engine application, named INSTALLER2 so it
            // does not take the session's INSTALLER name, used here directly rather than over RPC.
            var scheme = new WiXScheme(new WixInstaller((BootstrapperApplication)engine.Application, sid, "INSTALLER2"));
            using (var reader = new StreamReader(await scheme.Resolve(new Uri("installer:///Target"), UrlResolver.ResolveOptions.OpenIfExists | UrlResolver.ResolveOptions.ReadOnly)))
                Assert.Equal("/srv/x", reader.ReadToEnd());
            using (Stream stream = await scheme.Resolve(new Uri("installer:///Target"), UrlResolver.ResolveOptions.CreateOrOpen))
            {
                stream.Flush();
                // SetLength(0) drops any text the stream was opened with, so only the two bytes
                // written next remain. By the end of the using block, Target holds "/b".
                stream.SetLength(0);
                stream.Write(Encoding.UTF8.GetBytes("/b"), 0, 2);
                stream.Flush();
            }
            Assert.Equal("/b", engine.Variables["Target"]);
        }

        [Fact]
        public void InstallerUtilsAnswerOverTheJBusStore()
        {
            // Store is static, so the printers added next stay in it for every later test in the
            // process.
            new JBusExtension("XXXX");
            // Both printers use DrvU, the driver InstallerUtils is made for below, so
            // getPrinterList returns both names.
            JBusExtension.Store.Printers["U-1"] = new Printer { Driver = "DrvU" };
            JBusExtension.Store.Printers["U-2"] = new Printer { Driver = "DrvU" };
            string sid = Guid.NewGuid().ToString();
            Start(sid, LaunchAction.Install, new List<string>());
            var utils = new InstallerUtils("DrvU", sid, "INSTALLERUTILS");
            Handler h = Handler.GetSessionHandler(sid);
            var removing = new List<string>();
            new JsonRpcEventClient(sid).Listen("INSTALLERUTILS.removingPrinter", v => { removing.Add((string)v); return true; });

            Assert.Equal("[\"U-1\",\"U-2\"]", (string)h.JCall("INSTALLERUTILS.getPrinterList"));
            // The state follows the launch action: "missing" in this install session, and
            // "uninstall" in the uninstall session at the end of the test.
            Assert.Equal("missing", (string)h.JCall("INSTALLERUTILS.GetInstallerState"));
            // Removes each printer of the driver and raises removingPrinter for each one. With
            // none of them left, the second call gives false.
            Assert.True((bool)h.JCall("INSTALLERUTILS.removePrinter"));
            Assert.Equal(new[] { "U-1", "U-2" }, removing);
            Assert.False((bool)h.JCall("INSTALLERUTILS.removePrinter"));

            Assert.False((bool)h.JCall("INSTALLERUTILS.isRunning"));
            Assert.True((bool)h.JCall("INSTALLERUTILS.OnClose"));
            Assert.True((bool)h.JCall("INSTALLERUTILS.Log", "utils-log-line"));
            // The message is written after ": ".
            Assert.Contains(": utils-log-line", File.ReadAllText(LogFile));

            string sid2 = Guid.NewGuid().ToString();
            Start(sid2, LaunchAction.Uninstall, new List<string>());
            new InstallerUtils("DrvU", sid2, "INSTALLERUTILS");
            Assert.Equal("uninstall", (string)Handler.GetSessionHandler(sid2).JCall("INSTALLERUTILS.GetInstallerState"));
        }

        [Fact]
        public void InstallerEventsAreWrittenToTheLog()
        {
            string sid = Guid.NewGuid().ToString();
            BurnEngine engine = Start(sid, LaunchAction.Install, new List<string>());
            new InstallerUtils("DrvLog", sid, "INSTALLERUTILS");
            // Planning "repair" logs PlanPackageBegin for Driver with State "Repair", then
            // PlanComplete. The log line is the event name followed by Key:"value" pairs.
            Handler.GetSessionHandler(sid).JCall("INSTALLER.Plan", "repair");
            engine.WaitIdle();
            string log = File.ReadAllText(LogFile);
            Assert.Contains("PlanPackageBegin: PackageId:\"Driver\" Result:\"None\" State:\"Repair\"", log);
            Assert.Contains("PlanComplete: Status:0", log);
        }
    }
}
