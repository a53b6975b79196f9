using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using RenneRa;
using JsonRpcEvents;
using Microsoft.Win32;
using FW5Installer.GUI;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Threading;
using FW5SDK;
using MELLATEC;
using JBusCore;
using StringResources;

[assembly: BootstrapperApplication(typeof(TAP.Installer.App))]

namespace TAP.Installer
{
	public class TestApp
	{
		[STAThread]
		static void Main ()
		{
			RunOnStaThread ();
		}

		static void RunOnStaThread ()
		{
			// WPF windows need a single-threaded apartment, so the bootstrapper UI runs on its own
			// STA thread. Join blocks the caller until Run returns, which happens once the
			// dispatcher loop is shut down.
			ThreadStart	ts = new ThreadStart (Run);
			Thread		t = new Thread (ts);
			t.SetApartmentState (ApartmentState.STA);
			t.Start ();
			t.Join ();
		}
		
		public TestApp ()
		{
		}
		
		private static void Run ()  {
			App					app = new App ();
			
			app.PubRun ();
		}
	}
	
	public class App : BootstrapperApplication
	{
		/// <summary>
		/// The json-rpc handler that will provide the communication interface between
		/// the UI (bootstrapper) and all the interactions. The installer and bootstrapper
		/// run in different threads. Calling json-rpc is one of the 
		/// thread-safet methods to communicate with the app.
		/// </summary>
		RenneRa.Handler		mHandler;
		
		/// <summary>
		/// The json-rpc event handler for the app.
		/// </summary>
		JsonRpcEventClient		mEventClient;
		
		InstallerWindow			mInstallerWindow;
		
		string					pAction;
		
		JBusType.JsonValue			installHash;
		
		Dictionary<string, string>	actionLabels;
		
		int						mApplyStatus = 1602;
		
		/// <summary>
		/// Bootstrapper appliation thread dispatcher that's required to create
		/// new UI elements since bootstrapper itself doesnt have a single thread
		/// that others can invoke.
		/// </summary>
		private static Dispatcher	bootstrapperDispatcher;
		public static Dispatcher BootstrapperDispatcher {
			get {
				return bootstrapperDispatcher;
			}
			private set {
				bootstrapperDispatcher = value;
			}
		}
		
		private string			sessionId;
		public string SessionId {
			get {
				return sessionId;
			}
			private set {
				sessionId = value;
			}
		}
		
		public App ()
		{
			installHash = new JBusType.JsonValue (JBusType.json_t.Object);
			// Maps an action name to a label resource. Lookups elsewhere index this directly, so
			// an action string that is not a key throws KeyNotFoundException.
			actionLabels = new Dictionary<string, string> () {
				{ "install", StringLookup.Get (1736) },
				{ StringLookup.Get (1784), StringLookup.Get (1806) },
				{ "repair", StringLookup.Get (1900) },
				{ StringLookup.Get (1998), StringLookup.Get (2016) },
				{ "MinimalCustom", StringLookup.Get (2142) },
				{ StringLookup.Get (2218), StringLookup.Get (2234) }
			};
		}
		
		/// <summary>
		/// Install button pressed. Start the installation
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private bool install_clicked (JBusType.JsonValue o)
		{
			// The previous registration is always dropped first, so each click leaves exactly one
			// registration in place.
			mHandler.JCall ("installer.unregisterInstallProduct");
			
			if (pAction == "install") {
				mHandler.JCall ("installer.registerInstallProduct");
				mHandler.JCall (StringLookup.Get (146));
			} else if (pAction == "repair") {
				// In embedded display the repair registration and repair call are skipped. Only
				// installProduct runs.
				if (Command.Display != Display.Embedded)
				{
					mHandler.JCall ("installer.registerRepairProduct");
					mHandler.JCall ("installer.repairProduct");
				}
			}
			mHandler.JCall ("installer.installProduct");
			return true;
		}
	
		private bool installFromCommandLine(JBusType.JsonValue o) {
			// The returned string is used as a key into actionLabels, so it must match one of the
			// keys built in the constructor.
			string	actionName = (string)mHandler.JCall ("installer.unregisterInstallProduct");
			string	installString = (string)mHandler.JCall ("jvar.string", actionLabels [actionName], "Text");
			mHandler.JCall ("installResult.setProperty", "UIstring", installString);
			mHandler.JCall ("installer.acceptLicense");
			mInstallerWindow.InstallerCore.OkButton_Click();
			return true;
		}

		public void PubRun ()
		{
			Run ();
		}

		private static void ShutdownDispatcher (object sender, EventArgs e) {
            BootstrapperDispatcher.InvokeShutdown();
		}

		/// <summary>
		/// Init the dsdk and the session handler, then register the installer
		/// </summary>
		/// <returns></returns>
		private async Task<bool> init() {
			await wait_for_dsdk ();
			SessionId = mInstallerWindow.InstallerCore.SessionId;
			mHandler = Handler.GetSessionHandler (SessionId);
			//Setup UI
			mHandler.JCall ("setupui");
			// A true result short-circuits the interactive flow. The OK action is triggered at
			// once, no event listeners are attached, and the method returns false.
			var installSuccessful = (bool)mHandler.JCall ("installer.registerInstaller");
			if (installSuccessful) {
				string		installString = (string)mHandler.JCall ("jvar.string", actionLabels ["MinimalCustom"], "Text");
				mHandler.JCall ("installResult.setProperty", "UIstring", installString);
				mInstallerWindow.InstallerCore.OkButton_Click();
				return false;
			} else {
				//Setup events
				mEventClient = new JsonRpcEventClient (SessionId, "");
				mEventClient.Listen	("installerinstall_clicked", install_clicked);
				mEventClient.Listen	("installFromCommandLine", installFromCommandLine);
				pAction = "install";
				// An uninstall launch is reported to the host with the "repair" action, not
				// "install".
				if (Command.Action == LaunchAction.Uninstall) {
					pAction = "repair";
				}
				//Send the caller status back
				mHandler.JCall ("installer.callerStatus", pAction);
			}
			return true;
		}
		
	    async Task wait_for_dsdk ()
        {
			//Initialize DSDK.
			//wait the DSDK init here.
			await mInstallerWindow.Initialize ();
			var			dsdk = new PrinterSdkService (mInstallerWindow.InstallerCore.SessionId, "dsdk");
			await dsdk.initDSDK (null, mInstallerWindow.InstallerCore.Resolver);
			var			handler = Handler.GetSessionHandler (mInstallerWindow.InstallerCore.SessionId);
			// Each entry becomes a variable named "installProperties" + key, with no separator.
			// For example, key "Dir" gives "installPropertiesDir". Non-string values are passed as
			// their JSON text, and strings are passed as they are.
			foreach (JBusType.jsonPair		p in installHash) {
				if (p.value.getType () != JBusType.json_t.String)
					handler.JCall ("jvar.setVariable", "installProperties" + p.key, p.value.stringify (false));
				else
					handler.JCall ("jvar.setVariable", "installProperties" + p.key, p.value);
			}
		}

			
		/// <summary>
		/// Create and show the install window
		/// </summary>
		protected override void Run ()
		{
			//Start the JBus bridge
			new JBusCore.JBusBridge("SdkUI");
			// Captured on the STA thread before any window exists. The Closed handlers shut this
			// dispatcher down to end the loop started at the bottom of Run.
			BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
			AppConfig.set (StringLookup.Get (578), StringLookup.Get (602));
			AppConfig.set (StringLookup.Get (624), StringLookup.Get (646));
			AppConfig.set (StringLookup.Get (686), StringLookup.Get (704));
			AppConfig.set (StringLookup.Get (714), StringLookup.Get (756));
			AppConfig.set (StringLookup.Get (796), StringLookup.Get (812));
			if (FWJsonRpcService.getUIThemeName () == StringLookup.Get (852)) {
				AppConfig.set (StringLookup.Get (894), StringLookup.Get (930));
				AppConfig.set (StringLookup.Get (948), StringLookup.Get (974));
			} else if (FWJsonRpcService.getUIThemeName () == StringLookup.Get (1140)) {
				AppConfig.set (StringLookup.Get (894), StringLookup.Get (1182));
				AppConfig.set (StringLookup.Get (948), StringLookup.Get (1200));
			} else {
				AppConfig.set (StringLookup.Get (894), StringLookup.Get (1366));
				AppConfig.set (StringLookup.Get (948), StringLookup.Get (1384));
			}
			AppConfig.set ("resourcesUri", StringLookup.Get (1544));
			var installer = new FW5Installer.GUI.Installer (this);
			// App initialisation runs on the thread pool and is not awaited, so it can still be
			// running while the window is built.
			Task.Run (() => installer.initAPP ());
			mInstallerWindow = new InstallerWindow (this);
			mInstallerWindow.setInstaller (installer);
			// Closed handlers run in subscription order, so this one runs before OnClosed, which
			// is added further down.
			mInstallerWindow.Closed += ShutdownDispatcher;
			var resolver = new UrlResolver ("", "ding");
			resolver.AddScheme (new FileResolver ());
			// The .hson file takes precedence over the .json file. If neither exists, installHash
			// stays the empty object created in the constructor.
			var uri = "/../runtime/" + (string)AppConfig.get ("resourcesUri");
			if (resolver.exists (uri + "/installHash.hson"))
				installHash = JBusType.JsonValue.parse (resolver.getResourceFilter (uri + "/installHash.hson", "hson:"));
			else if (resolver.exists (uri + "/installHash.json"))
				installHash = JBusType.JsonValue.parse (resolver.getResource (uri + "/installHash.json"));

			// Should we show a Windows dialog? Or the Window UI
			if ((Command.Display == Display.Embedded) || (Command.Display == Display.None)) {
				init ().ContinueWith (OnInitFailed, TaskContinuationOptions.OnlyOnFaulted);
			}
			// Command.Goback is enabled when our Bootstrapper should install silently with no UI
			else if (!installHash.ContainsKey ("Command.Goback") || (installHash.ContainsKey ("Command.Goback") && ((string)installHash ["Command.Goback"]).ToLower () != "true")) {
				mInstallerWindow.ShowWindow ();
				// Not awaited. The window is already visible while the SDK initialises in the
				// background; a failure closes it.
				wait_for_dsdk ().ContinueWith (OnInitFailed, TaskContinuationOptions.OnlyOnFaulted);
			} else {
				init ().ContinueWith (OnInitFailed, TaskContinuationOptions.OnlyOnFaulted);
			}

			mInstallerWindow.Closed += new EventHandler (OnClosed);
			// Blocks here and pumps messages until InvokeShutdown is called on this dispatcher.
			Dispatcher.Run ();
		}
		
		/// <summary>
		/// A failed initialisation is logged to the engine and closes the window, which quits as
		/// any close does.
		/// </summary>
		private void OnInitFailed (Task a_init)
		{
			if (Engine != null) {
				Engine.Log (LogLevel.Error, a_init.Exception.ToString ());
			}
			mInstallerWindow.CloseWindow ();
		}

		/// <summary>
		/// Records the status that the engine is given when the window closes.
		/// </summary>
		protected override void OnApplyComplete (ApplyCompleteEventArgs a_args)
		{
			base.OnApplyComplete (a_args);
			mApplyStatus = a_args.Status;
		}

		/// <summary> 
		/// Need to send the quit message of the mhandler so the 
		/// UI will exit in all the cases.
		/// </summary>
		private void OnClosed (object sender, EventArgs e)
		{
			// Everything could crash if the SessionId becomes zero when we shutdown the app.
			// It would mean that the init() method didn't get called before shutdown. This would mean that 
			// we have discarded the window before ui was ready. In these cases this
			// function might throw an error and the whole app may crash badly.
			if (mHandler == null) {
				SessionId = mInstallerWindow.InstallerCore.SessionId;
				mHandler= Handler.GetSessionHandler (SessionId);
			}
			mHandler.JCall ("quit");
			BootstrapperDispatcher.InvokeShutdown ();
			// Engine can be null here, so the quit code is passed only when it is set: the apply
			// status, or 1602 (cancelled by the user) when nothing was applied.
			if (Engine != null) {
				Engine.Quit (mApplyStatus);
			}
		}
	}
}
