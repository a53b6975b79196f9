using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MELLATEC.GUI
{
    //The DeviceSettingsWindow contains the Device Settings Main GUI. This window is used
    //by the DeviceSettings
    public partial class DeviceSettingsWindow : Window
    {
        private DeviceSettings m_devsettings;
        //public constructor
        public DeviceSettingsWindow()
        {
            //Create our new DeviceSettingsWindow
            InitializeComponent();

            // The background colour is optional. The configured string goes through
            // BrushConverter, so it must be a WPF brush string or the constructor throws.
            if(FW5SDK.AppConfig.exists("devsettings_print_back_color"))
            {
                DeviceSettingsMainGrid.Background = (Brush)new BrushConverter()
                    .ConvertFrom((string)FW5SDK.AppConfig.get("devsettings_print_back_color"));
            }

            if (FW5SDK.AppConfig.exists("devsettings_print_splash"))
            {
                // The splash path must form a valid absolute URI, otherwise the Uri constructor
                // throws during window creation.
                DeviceSettingsSplash.Source = new BitmapImage(new System.Uri((string)FW5SDK.AppConfig.get("devsettings_print_splash")));
            }
        }

        //Initialize the current DeviceSettings
        public void Initialize()
        {
            // Requires setDevSettings to have been called first; m_devsettings is otherwise null.
            m_devsettings.Initialize();
        }

        //Keep the given DeviceSettings and initialize its GUI with this window
        public void setDevSettings(DeviceSettings a_devsettings)
        {
            m_devsettings = a_devsettings;
            // Stores the settings before initUI so callbacks made during initialisation can
            // already reach it through this window.
            m_devsettings.initUI(this);
        }

        //Let the DeviceSettings decide whether the window should close
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The DeviceSettings may set e.Cancel to keep the window open.
            m_devsettings.ClosingWindow(sender, e);
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        //Set the given printer name to the current driver instance
        public void setPrinterName(string a_printerName)
        {
            m_devsettings.m_DSDK.PrinterName = a_printerName;
        }

        //Return the current printer name for the current driver instance
        public string getPrinterName()
        {
            return m_devsettings.m_DSDK.PrinterName;
        }

        public void CloseWindow()
        {
            // Queued on the dispatcher so it is safe from non-UI threads.
            this.Dispatcher.BeginInvoke((System.Action)(() => this.Close()), new object[] { });
        }

        public void ShowWindow()
        {
            this.Show();
            // Focus is requested after Show, since a hidden window cannot take focus.
            m_devsettings.focusWindow();
        }
    } //End DeviceSettingsWindow

} //End MELLATEC.GUI namespace
