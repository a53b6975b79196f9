/*
 * Runs a device settings window: the constructor creates a printer SDK service, initUI attaches
 * the WPF window, and initAPP starts RPC, then the SDK, then loads and registers a module. initUI
 * must run before setVisible or CloseWindow, since both use m_window. setVisible switches between
 * the splash and the settings grid, and closing is queued onto the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using FW5SDK;
using RenneRa;
using BiDiPrinterSdk;
using LocalizedText;
using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace MELLATEC.GUI
{
	public class DeviceSettings : FWWindow
	{
		public PrinterSdkService m_DSDK;

		private Brush m_defaultBackground;

		private DeviceSettingsWindow m_window;

		private IPrinterQueue m_printerQueue;

		public DeviceSettings()
		{
			m_DSDK = new PrinterSdkService(base.SessionId, StringTable.Get(4538));
		}

		public void initUI(DeviceSettingsWindow a_window)
		{
			base.initUI(a_window.webControl, a_window);
			m_window = a_window;
			// Saved so that hiding can restore the window's original background after showing sets
			// it to white.
			m_defaultBackground = m_window.DeviceSettingsMainGrid.Background;
		}

		public async void initAPP()
		{
			// RPC is awaited first, so the SDK starts only once it is ready.
			await initRpc(UIConfig.GetDriverPath());
			await m_DSDK.initDSDK(null, Resolver);
			ModuleLoader.GetInstance().LoadLibrary(StringTable.Get(8998));
			ModuleLoader.GetInstance().register(StringTable.Get(9038), new object[] { SessionId, StringTable.Get(9038) });
		}

		public override async void setVisible(bool a_visible)
		{
			// Runs on the dispatcher thread, where WPF elements may be changed.
			await Dispatcher.InvokeAsync(() =>
			{
				if (a_visible)
				{
					m_window.DeviceSettingsSplash.Visibility = Visibility.Collapsed;
					m_window.DeviceSettingsGrid.Visibility = Visibility.Visible;
					m_window.DeviceSettingsMainGrid.Background = Brushes.White;
					return;
				}
				m_window.DeviceSettingsSplash.Visibility = Visibility.Visible;
				m_window.DeviceSettingsGrid.Visibility = Visibility.Collapsed;
				m_window.DeviceSettingsMainGrid.Background = m_defaultBackground;
			}, DispatcherPriority.Normal);
		}

		public async void Initialize()
		{
			DataContext = this;
		}

		public override void OkButton_Click()
		{
			// OK and Cancel do the same thing: both mark the request completed and close.
			requestCompleted = true;
			CloseWindow();
		}

		public override void CancelButton_Click()
		{
			requestCompleted = true;
			CloseWindow();
		}

		public override void CloseWindow()
		{
			// Queues the close to run on the dispatcher after the current handler returns.
			base.Dispatcher.BeginInvoke(new Action(CloseOnDispatcher), new object[0]);
		}

		public IPrinterQueue PrinterQueue
		{
			get
			{
				return m_printerQueue;
			}
			private set
			{
				m_printerQueue = value;
			}
		}

		private void CloseOnDispatcher()
		{
			base.Close();
			m_window.CloseWindow();
		}
	}
}
