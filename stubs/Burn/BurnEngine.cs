// Stand-in for the WiX Burn engine, a host program that can't be had here. It implements
// IBootstrapperEngine over a small bundle (string variables, packages with their states) and runs
// Detect, Plan and Apply on its own engine thread, calling the bootstrapper application's
// callbacks in Burn's order and honouring a Cancel answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStub
{
    public class BurnEngine : IBootstrapperEngine
    {
        public const int E_NOTFOUND = unchecked((int)0x80070490);
        public const int E_MOREDATA = unchecked((int)0x800700EA);
        public const int E_USEREXIT = unchecked((int)0x80070642);

        public Dictionary<string, string> Variables = new Dictionary<string, string>();
        /// <summary>
        /// The bundle's packages in their order, with their states.
        /// </summary>
        public List<KeyValuePair<string, PackageState>> Packages = new List<KeyValuePair<string, PackageState>>();
        public List<string> Log = new List<string>();
        public int? ExitCode { get; private set; }
        public System.Threading.ManualResetEvent Quitted = new System.Threading.ManualResetEvent(false);

        public IBootstrapperApplication Application { get; set; }

        private Dictionary<string, RequestState> m_plan;
        private Task m_engineThread = Task.FromResult(0);

        /// <summary>
        /// Queues the work on the engine thread, one request after another, as Burn does.
        /// </summary>
        private void Post(Action a_work)
        {
            lock (this)
            {
                m_engineThread = m_engineThread.ContinueWith(t =>
                {
                    try { a_work(); }
                    catch (Exception l_err) { Log.Add("error: " + l_err); }
                });
            }
        }

        /// <summary>
        /// Waits until the engine thread has no work left.
        /// </summary>
        public void WaitIdle()
        {
            Task l_last;
            lock (this)
                l_last = m_engineThread;
            l_last.Wait();
        }

        public void Detect(IntPtr hwndParent)
        {
            Post(() =>
            {
                if (Application.OnDetectBegin(Packages.Any(p => p.Value == PackageState.Present), Packages.Count) == Result.Cancel)
                {
                    Application.OnDetectComplete(E_USEREXIT);
                    return;
                }
                foreach (var l_package in Packages.ToList())
                {
                    Application.OnDetectPackageBegin(l_package.Key);
                    Application.OnDetectPackageComplete(l_package.Key, 0, l_package.Value);
                }
                Application.OnDetectComplete(0);
            });
        }

        public void Plan(LaunchAction action)
        {
            Post(() =>
            {
                m_plan = null;
                if (Application.OnPlanBegin(Packages.Count) == Result.Cancel)
                {
                    Application.OnPlanComplete(E_USEREXIT);
                    return;
                }
                var l_plan = new Dictionary<string, RequestState>();
                foreach (var l_package in Packages)
                {
                    RequestState l_requested = action == LaunchAction.Uninstall ? RequestState.Absent
                        : action == LaunchAction.Repair ? RequestState.Repair
                        : action == LaunchAction.Install || action == LaunchAction.Modify ? RequestState.Present : RequestState.None;
                    if (Application.OnPlanPackageBegin(l_package.Key, ref l_requested) == Result.Cancel)
                    {
                        Application.OnPlanComplete(E_USEREXIT);
                        return;
                    }
                    l_plan[l_package.Key] = l_requested;
                    Application.OnPlanPackageComplete(l_package.Key, 0, l_package.Value, l_requested, ExecuteAction(l_package.Value, l_requested), ActionState.None);
                }
                m_plan = l_plan;
                Application.OnPlanComplete(0);
            });
        }

        private static ActionState ExecuteAction(PackageState a_state, RequestState a_requested)
        {
            if (a_requested == RequestState.Present && a_state != PackageState.Present)
                return ActionState.Install;
            if (a_requested == RequestState.Absent && a_state == PackageState.Present)
                return ActionState.Uninstall;
            if (a_requested == RequestState.Repair)
                return ActionState.Repair;
            return ActionState.None;
        }

        /// <summary>
        /// Executes the last plan; a package's state changes once its execution completes.
        /// </summary>
        public void Apply(IntPtr hwndParent)
        {
            // Unlike Burn, which also runs its register, cache and unregister steps with their
            // callbacks during Apply, this stub goes straight from OnApplyBegin to executing the
            // packages.
            Post(() =>
            {
                int l_status = 0;
                if (m_plan == null || Application.OnApplyBegin() == Result.Cancel)
                    l_status = E_USEREXIT;
                else
                {
                    var l_actions = Packages.Select(p => new { p.Key, Action = ExecuteAction(p.Value, m_plan[p.Key]) }).Where(p => p.Action != ActionState.None).ToList();
                    if (Application.OnExecuteBegin(l_actions.Count) == Result.Cancel)
                        l_status = E_USEREXIT;
                    for (int i = 0; i < l_actions.Count && l_status == 0; i++)
                    {
                        string l_id = l_actions[i].Key;
                        int l_overall = (i + 1) * 100 / l_actions.Count;
                        if (Application.OnExecutePackageBegin(l_id, true) == Result.Cancel
                            || Application.OnExecuteMsiMessage(l_id, InstallMessage.ActionStart, 0, l_actions[i].Action.ToString(), 1, new[] { l_id }, 0) == Result.Cancel
                            || Application.OnExecuteProgress(l_id, 100, l_overall) == Result.Cancel
                            || Application.OnProgress(100, l_overall) == Result.Cancel)
                            l_status = E_USEREXIT;
                        if (Application.OnExecutePackageComplete(l_id, l_status, ApplyRestart.None, 0) == Result.Cancel)
                            l_status = E_USEREXIT;
                        if (l_status == 0)
                        {
                            int l_index = Packages.FindIndex(p => p.Key == l_id);
                            Packages[l_index] = new KeyValuePair<string, PackageState>(l_id, l_actions[i].Action == ActionState.Uninstall ? PackageState.Absent : PackageState.Present);
                        }
                    }
                    Application.OnExecuteComplete(l_status);
                }
                Application.OnApplyComplete(l_status, ApplyRestart.None);
            });
        }

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = Packages.Count;
        }

        /// <summary>
        /// Copies the value and its terminating null into the caller's buffer of pcchValue
        /// characters, or answers E_MOREDATA with the size it needs.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string l_value;
            lock (Variables)
            {
                if (!Variables.TryGetValue(wzVariable, out l_value))
                    return E_NOTFOUND;
            }
            if (wzValue == IntPtr.Zero || pcchValue < l_value.Length + 1)
            {
                pcchValue = l_value.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy(l_value.ToCharArray(), 0, wzValue, l_value.Length);
            Marshal.WriteInt16(wzValue, l_value.Length * 2, 0);
            pcchValue = l_value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            lock (Variables)
                Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        /// <summary>
        /// Expands each [Name] of a known variable; other brackets stay.
        /// </summary>
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            string l_value;
            lock (Variables)
                l_value = Regex.Replace(wzIn, @"\[([^\[\]]+)\]", m => Variables.ContainsKey(m.Groups[1].Value) ? Variables[m.Groups[1].Value] : m.Value);
            if (pcchOut < l_value.Length + 1)
            {
                pcchOut = l_value.Length + 1;
                return E_MOREDATA;
            }
            wzOut.Clear().Append(l_value);
            pcchOut = l_value.Length;
            return 0;
        }

        public void Quit(int dwExitCode)
        {
            // In this stub Quit only records the code and signals Quitted, whereas Burn ends its
            // engine and exits the process with that code.
            ExitCode = dwExitCode;
            Quitted.Set();
        }

        void IBootstrapperEngine.Log(LogLevel level, string wzMessage)
        {
            lock (Log)
                Log.Add(level + ": " + wzMessage);
        }

        /// <summary>
        /// Empty here, while Burn closes the splash screen it showed at launch.
        /// </summary>
        public void CloseSplashScreen() { }
        /// <summary>
        /// This and the calls below throw NotSupportedException in this stub, whereas Burn carries
        /// each one out: Elevate starts the elevated engine, and the numeric and version calls read
        /// and write those kinds of variables.
        /// </summary>
        public int Elevate(IntPtr hwndParent) { throw new NotSupportedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotSupportedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotSupportedException(); }
        public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotSupportedException(); }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotSupportedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotSupportedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotSupportedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotSupportedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotSupportedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotSupportedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotSupportedException(); }
        public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotSupportedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotSupportedException(); }

        /// <summary>
        /// The command line's action and display, as Burn hands them to the application.
        /// </summary>
        public static Command MakeCommand(LaunchAction a_action, Display a_display)
        {
            object l_command = new Command();
            typeof(Command).GetField("action", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(l_command, a_action);
            typeof(Command).GetField("display", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(l_command, a_display);
            return (Command)l_command;
        }

        /// <summary>
        /// Loads the application named in the config section wix.bootstrapper/host, as Burn does.
        /// </summary>
        public BootstrapperApplication Load(LaunchAction a_action, Display a_display)
        {
            Command l_command = MakeCommand(a_action, a_display);
            Application = new BootstrapperApplicationFactory().Create(this, ref l_command);
            return (BootstrapperApplication)Application;
        }
    }
}
