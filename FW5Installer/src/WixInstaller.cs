/*
 * Exposes a WiX Burn bootstrapper engine as a JSON-RPC service and relays the engine's detect,
 * plan and apply callbacks to clients as events. The constructor subscribes every handler and then
 * starts detection, so detection results flow through the same handlers. Callers then drive the
 * engine in order: Plan picks a launch action, PlanComplete records its status, and Apply runs
 * only once that status is non-negative; ApplyComplete stores the final status for GetResult. Each
 * handler packs its event arguments into a JSON object with Event and Time fields and emits it
 * through the session handler under an INSTALLER.* name. A shared cancel flag, raised by Cancel,
 * is pushed into the engine's execute and progress callbacks.
 */
using RenneRa;
using JBusType;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Xml;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Security.AccessControl;

using Microsoft.Win32.SafeHandles;
using System.Security.Authentication;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FW5Installer
{
	public class WixInstaller : JsonRpcService
	{
        /// <summary>
        /// Session handler found from the JSON-RPC session id; every event in this class is sent
        /// through its JCall to EVENT.Emit.
        /// </summary>
        Handler m_handler;

        /// <summary>
        /// Burn host whose Engine and Command every RPC method reads; assigned once in the
        /// constructor.
        /// </summary>
        public BootstrapperApplication Bootstrapper { get; private set; }

        /// <summary>
        /// Package ID mapped to its detected state name, filled by DetectPackageComplete and
        /// returned serialized by GetPackageState.
        /// </summary>
        JsonValue m_packageState = new JsonValue(json_t.Object);
        /// <summary>
        /// Status from the last PlanComplete; it stays -1 until planning finishes, and Apply
        /// refuses to run while it is negative.
        /// </summary>
        int m_planResult = -1;
        /// <summary>
        /// Status from ApplyComplete, returned as text by GetResult; it reads "-1" until an apply
        /// completes.
        /// </summary>
        int m_applyResult = -1;

        /// <summary>
        /// Set by Cancel and never cleared within this class, so once raised, every later execute
        /// or progress callback that checks it is answered with Result.Cancel.
        /// </summary>
        bool m_cancel = false;

        public WixInstaller(BootstrapperApplication a_bootstrapper, string a_jsonrpcSessionId = "", string a_ns = "INSTALLER")
            :base(a_jsonrpcSessionId, a_ns, true, false)
        {
            Bootstrapper = a_bootstrapper;

            // Resolved before any handler is attached, so m_handler is usable by the first
            // callback.
            m_handler = Handler.GetSessionHandler(a_jsonrpcSessionId);

            // All handlers are attached before the Detect call at the end, so no detection
            // callback can arrive before its handler exists.
            Bootstrapper.DetectRelatedBundle += new EventHandler<DetectRelatedBundleEventArgs>(DetectRelatedBundle);
            Bootstrapper.DetectPackageComplete += new EventHandler<DetectPackageCompleteEventArgs>(DetectPackageComplete);
            Bootstrapper.DetectRelatedMsiPackage += new EventHandler<DetectRelatedMsiPackageEventArgs>(DetectRelatedMsiPackage);
            Bootstrapper.DetectMsiFeature += new EventHandler<DetectMsiFeatureEventArgs>(DetectMsiFeature);
            Bootstrapper.DetectComplete += new EventHandler<DetectCompleteEventArgs>(DetectComplete);
            Bootstrapper.ExecuteMsiMessage += new EventHandler<ExecuteMsiMessageEventArgs>(ExecuteMsiMessage);
            Bootstrapper.ExecutePackageComplete += new EventHandler<ExecutePackageCompleteEventArgs>(ExecutePackageComplete);
            Bootstrapper.ExecuteFilesInUse += new EventHandler<ExecuteFilesInUseEventArgs>(ExecuteFilesInUse);
            Bootstrapper.ExecutePackageBegin += new EventHandler<ExecutePackageBeginEventArgs>(ExecutePackageBegin);
            Bootstrapper.ExecuteProgress += new EventHandler<ExecuteProgressEventArgs>(ExecuteProgress);
            Bootstrapper.ExecuteComplete += new EventHandler<ExecuteCompleteEventArgs>(ExecuteComplete);
            Bootstrapper.Progress += new EventHandler<ProgressEventArgs>(Progress);
            Bootstrapper.ApplyBegin += new EventHandler<ApplyBeginEventArgs>(ApplyBegin);
            Bootstrapper.ApplyComplete += new EventHandler<ApplyCompleteEventArgs>(ApplyComplete);
            Bootstrapper.PlanBegin += new EventHandler<PlanBeginEventArgs>(PlanBegin);
            Bootstrapper.PlanPackageBegin += new EventHandler<PlanPackageBeginEventArgs>(PlanPackageBegin);
            Bootstrapper.PlanPackageComplete += new EventHandler<PlanPackageCompleteEventArgs>(PlanPackageComplete);
            Bootstrapper.PlanMsiFeature += new EventHandler<PlanMsiFeatureEventArgs>(PlanMsiFeature);
            Bootstrapper.PlanComplete += new EventHandler<PlanCompleteEventArgs>(PlanComplete);

            // Starts detection right away; results come back through the Detect* handlers and
            // populate m_packageState.
            Bootstrapper.Engine.Detect();
        }

        /// <summary>
        /// Writes only to an existing Burn string variable. An unknown key returns false, creates
        /// nothing and emits no event. On success the new value is emitted as INSTALLER.SetProperty
        /// with the key itself as the JSON field name, e.g. key InstallFolder yields a field named
        /// InstallFolder.
        /// </summary>
        public bool SetProperty(string key, string val)
        {
            if (Bootstrapper.Engine.StringVariables.Contains(key))
            {
                Bootstrapper.Engine.StringVariables[key] = val;
                JsonValue j = new JsonValue(json_t.Object);
                j["Event"] = "SetProperty";
                // DateTime.Now with the default ToString gives local time in the current culture's
                // format; every event object in this class carries Time the same way.
                j["Time"] = DateTime.Now.ToString();
                j[key] = val;
                m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.SetProperty", j.stringify(false) });
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns "" for an unknown key. Otherwise the stored value goes through the engine's
        /// FormatString, which expands bracketed variable references. The exception is a value
        /// containing any of the sequences [" "] [' '], which is returned unexpanded. For example,
        /// [ProgramFilesFolder]App is expanded, while ["a","b"] comes back verbatim.
        /// </summary>
        public string GetProperty(string key)
        {
            if (Bootstrapper.Engine.StringVariables.Contains(key))
            {
                string val = Bootstrapper.Engine.StringVariables[key];
                if (!val.Contains("[\"") && !val.Contains("\"]") && !val.Contains("['") && !val.Contains("']"))
                {
                    val = Bootstrapper.Engine.FormatString(val);
                }

                return val;
            }
            else
                return "";
        }
        #region WixInstaller RPC
        /// <summary>
        /// Number of packages in the bundle, read directly from the engine.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public int GetPackageCount()
        {
            return Bootstrapper.Engine.PackageCount;
        }

        /// <summary>
        /// Maps a case-insensitive action name to a LaunchAction and asks the engine to plan it;
        /// "auto" reuses the action the bundle was launched with. An unknown name returns false
        /// without planning. True only means planning was requested. The outcome arrives later
        /// through the Plan* handlers, and PlanComplete's status decides whether Apply may run.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public bool Plan(string action)
        {
            var displayAction = new Dictionary<string, LaunchAction>()
            {
                { "auto", Bootstrapper.Command.Action },
                { "help", LaunchAction.Help },
                { "install", LaunchAction.Install },
                { "layout", LaunchAction.Layout },
                { "modify", LaunchAction.Modify },
                { "repair", LaunchAction.Repair },
                { "uninstall", LaunchAction.Uninstall },
                { "updatereplace", LaunchAction.UpdateReplace },
                { "updatereplaceembedded", LaunchAction.UpdateReplaceEmbedded }
            };
            // Lower-casing both here and in the lookup below means "Install" and "INSTALL" both
            // select LaunchAction.Install.
            if (displayAction.ContainsKey(action.ToLower()))
            {
                Bootstrapper.Engine.Plan(displayAction[action.ToLower()]);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Guarded by m_planResult, which is -1 until PlanComplete reports. Calling this before
        /// Plan, or after a plan that ended with a negative status, returns false without touching
        /// the engine. IntPtr.Zero passes no parent window handle. The final status arrives through
        /// ApplyComplete and is read with GetResult.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public bool Apply()
        {
            if (m_planResult >= 0)
            {
                Bootstrapper.Engine.Apply(IntPtr.Zero);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Serialized detection map keyed by package ID, with the PackageState name as value, such
        /// as Absent or Present.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public string GetPackageState()
        {
            return m_packageState.stringify(false);
        }

        [JsonRpcMethodAttribute("", "")]
        public string GetResult()
        {
            return m_applyResult.ToString();
        }

        /// <summary>
        /// Lower-cased LaunchAction name, e.g. LaunchAction.Install gives "install", which is also
        /// a valid key for Plan.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public string GetLaunchAction()
        {
            return Bootstrapper.Command.Action.ToString().ToLower();
        }

        /// <summary>
        /// Lower-cased Display name of the launch command, e.g. Display.Full gives "full".
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public string GetLaunchDisplay()
        {
            return Bootstrapper.Command.Display.ToString().ToLower();
        }

        /// <summary>
        /// Only raises the flag. Cancellation takes effect when the engine next raises one of the
        /// execute or progress callbacks that check it. Always returns true.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public bool Cancel()
        {
            m_cancel = true;
            return m_cancel;
        }

        /// <summary>
        /// Reads BootstrapperApplicationData.xml from the folder of the running assembly and
        /// returns the whole document as one XML string.
        /// </summary>
        [JsonRpcMethodAttribute("", "")]
        public string GetPackageData()
        {
            var thisPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var dataPath = Path.Combine(thisPath, "BootstrapperApplicationData.xml");

            var data = new System.Xml.XmlDocument();
            try
            {
                data.Load(dataPath);
            }
            catch (Exception)
            {
                // Any load failure, such as a missing file or malformed XML, reaches the RPC
                // caller as JSON-RPC server error -32000, and the original exception is dropped.
                throw new JsonRpcException(-32000, "Failed to load xml data from BootstrapperApplicationData.xml", null);
            }

            return data.OuterXml;
        }

        #endregion

        #region event implemetations
        /// <summary>
        /// Reports a related bundle found during detection. e.Result is left unchanged, so the
        /// engine keeps its own default answer.
        /// </summary>
        private void DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "DetectRelatedBundle";
            j["Time"] = DateTime.Now.ToString();
            j["BundleTag"] = e.BundleTag;
            j["ProductCode"] = e.ProductCode;
            j["Result"] = e.Result.ToString();
            j["Version"] = e.Version.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.DetectRelatedBundle", j.stringify(false) });
        }

        /// <summary>
        /// This is the only detection handler that keeps state. It records each package's detected
        /// state in m_packageState before emitting, so GetPackageState reflects every package
        /// reported so far.
        /// </summary>
        private void DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "DetectPackageComplete";
            j["Time"] = DateTime.Now.ToString();
            j["PackageId"] = e.PackageId;
            j["State"] = e.State.ToString();
            j["Status"] = e.Status;
            m_packageState.Add(e.PackageId, e.State.ToString());
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.DetectPackageComplete", j.stringify(false) });
        }

        /// <summary>
        /// Reports a related MSI product and the operation the engine detected for it; this is
        /// read-only, like the other detection handlers.
        /// </summary>
        private void DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "DetectRelatedMsiPackage";
            j["Time"] = DateTime.Now.ToString();
            j["Operation"] = e.Operation.ToString();
            j["PackageId"] = e.PackageId;
            j["ProductCode"] = e.ProductCode;
            j["Result"] = e.Result.ToString();
            j["Version"] = e.Version.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.DetectRelatedMsiPackage", j.stringify(false) });
        }

        /// <summary>
        /// Reports the detected state of one MSI feature within a package.
        /// </summary>
        private void DetectMsiFeature(object sender, DetectMsiFeatureEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "DetectMsiFeature";
            j["Time"] = DateTime.Now.ToString();
            j["FeatureId"] = e.FeatureId;
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            j["State"] = e.State.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.DetectMsiFeature", j.stringify(false) });
        }

        /// <summary>
        /// Marks the end of detection; Status is the engine's result code for the whole detect
        /// pass.
        /// </summary>
        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "DetectComplete";
            j["Time"] = DateTime.Now.ToString();
            j["Status"] = e.Status;
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.DetectComplete", j.stringify(false) });
        }

        /// <summary>
        /// Once Cancel has been called, each MSI message is answered with Result.Cancel. The check
        /// comes before the JSON is built, so the emitted Result already shows Cancel.
        /// </summary>
        private void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            var info = "";
            foreach (var data in e.Data)
            {
                info += data + ", ";
            }

            if (m_cancel)
                e.Result = Result.Cancel;
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ExecuteMsiMessage";
            j["Time"] = DateTime.Now.ToString();
            j["Message"] = e.Message;
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ExecuteMsiMessage", j.stringify(false) });
        }

        /// <summary>
        /// Signals the end of the execute phase with the engine's overall status; it does not
        /// consult the cancel flag.
        /// </summary>
        private void ExecuteComplete(object sender, ExecuteCompleteEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ExecuteComplete";
            j["Time"] = DateTime.Now.ToString();
            j["Status"] = e.Status;
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ExecuteComplete", j.stringify(false) });
        }

        /// <summary>
        /// Uses the same cancel override as ExecuteMsiMessage, applied to the files-in-use callback
        /// before the event is emitted.
        /// </summary>
        private void ExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
        {
            if (m_cancel)
                e.Result = Result.Cancel;

            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ExecuteFilesInUse";
            j["Time"] = DateTime.Now.ToString();
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ExecuteFilesInUse", j.stringify(false) });
        }

        /// <summary>
        /// Once cancelled, each package about to start is answered with Result.Cancel, and the
        /// emitted Result reflects that.
        /// </summary>
        private void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            if (m_cancel)
                e.Result = Result.Cancel;

            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ExecutePackageBegin";
            j["Time"] = DateTime.Now.ToString();
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ExecutePackageBegin", j.stringify(false) });
        }

        /// <summary>
        /// Applies the cancel override after a package finishes, so a cancel raised during a
        /// package is also returned at its completion.
        /// </summary>
        private void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            if (m_cancel)
                e.Result = Result.Cancel;

            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ExecutePackageComplete";
            j["Time"] = DateTime.Now.ToString();
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            j["Status"] = e.Status;
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ExecutePackageComplete", j.stringify(false) });
        }

        /// <summary>
        /// Emitted under the name INSTALLER.Progress, not ExecuteProgress. Unlike the execute
        /// handlers above, the cancel check runs after emitting, so the reported Result is the
        /// engine's value before cancellation.
        /// </summary>
        private void ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ExecuteProgress";
            j["Time"] = DateTime.Now.ToString();
            j["OverallPercentage"] = e.OverallPercentage;
            j["PackageId"] = e.PackageId;
            j["ProgressPercentage"] = e.ProgressPercentage;
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.Progress", j.stringify(false) });

            if (m_cancel)
                e.Result = Result.Cancel;
        }

        /// <summary>
        /// Overall progress is emitted as INSTALLER.OverallProgress. As in ExecuteProgress, the
        /// cancel override is applied only after the event is sent.
        /// </summary>
        private void Progress(object sender, ProgressEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "Progress";
            j["Time"] = DateTime.Now.ToString();
            j["OverallPercentage"] = e.OverallPercentage;
            j["ProgressPercentage"] = e.ProgressPercentage;
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.OverallProgress", j.stringify(false) });

            if (m_cancel)
                e.Result = Result.Cancel;
        }

        /// <summary>
        /// Reports the start of apply without changing e.Result.
        /// </summary>
        private void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ApplyBegin";
            j["Time"] = DateTime.Now.ToString();
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ApplyBegin", j.stringify(false) });
        }

        /// <summary>
        /// Stores the final status for GetResult before emitting, so a client reacting to
        /// INSTALLER.ApplyComplete can already read it.
        /// </summary>
        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            m_applyResult = e.Status;
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "ApplyComplete";
            j["Time"] = DateTime.Now.ToString();
            j["Result"] = e.Result.ToString();
            j["Status"] = e.Status;
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.ApplyComplete", j.stringify(false) });
        }

        /// <summary>
        /// PackageCount is the number of packages the engine is about to plan.
        /// </summary>
        private void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "PlanBegin";
            j["Time"] = DateTime.Now.ToString();
            j["PackageCount"] = e.PackageCount;
            j["Result"] = e.Result.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.PlanBegin", j.stringify(false) });
        }

        /// <summary>
        /// Reports each package as planning reaches it, with the state the engine proposes for it.
        /// </summary>
        private void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "PlanPackageBegin";
            j["Time"] = DateTime.Now.ToString();
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            j["State"] = e.State.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.PlanPackageBegin", j.stringify(false) });
        }

        /// <summary>
        /// Reports the planned state and rollback state chosen for each package.
        /// </summary>
        private void PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "PlanPackageComplete";
            j["Time"] = DateTime.Now.ToString();
            j["PackageId"] = e.PackageId;
            j["Rollback"] = e.Rollback.ToString();
            j["State"] = e.State.ToString();
            j["Status"] = e.Status;
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.PlanPackageComplete", j.stringify(false) });
        }

        /// <summary>
        /// Reports the planned state of one MSI feature; the requested state is not altered.
        /// </summary>
        private void PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "PlanMsiFeature";
            j["Time"] = DateTime.Now.ToString();
            j["FeatureId"] = e.FeatureId;
            j["PackageId"] = e.PackageId;
            j["Result"] = e.Result.ToString();
            j["State"] = e.State.ToString();
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.PlanMsiFeature", j.stringify(false) });
        }

        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // Recorded before emitting. Apply checks m_planResult >= 0, so a negative status
            // blocks it, and a later successful Plan overwrites this value.
            m_planResult = e.Status;
            JsonValue j = new JsonValue(json_t.Object);
            j["Event"] = "PlanComplete";
            j["Time"] = DateTime.Now.ToString();
            j["Status"] = e.Status;
            m_handler.JCall("EVENT.Emit", new object[]{"INSTALLER.PlanComplete", j.stringify(false) });
        }

        #endregion
    }
}
