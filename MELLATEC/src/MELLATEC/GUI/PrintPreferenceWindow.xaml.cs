/*
 * Hosts a print-preferences window for a printer extension and hands most of its behavior to a
 * PrintPreferences object. The constructor applies an optional title, background and splash image
 * from AppConfig, and setPreference then gives the window to that object to build its UI.
 * setPreference must run before Initialize, ShowWindow, the key handlers or closing, because they
 * all use the stored preferences. Closing also needs printerExtensionEventArgs to be set, since it
 * either returns the foreground to the caller's parent window or cancels the request.
 */
using FW5SDK;
using MELLATEC.GUI;
using Microsoft.Samples.Printing.PrinterExtension;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Management;

using System.ComponentModel;





using JBusType;
using System.Windows.Threading;


using Microsoft.Samples.Printing.PrinterExtension.Types;

namespace MELLATEC.GUI
{
    /// <summary>
    /// PrintPreferenceWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PrintPreferenceWindow : Window
    {
        private PrintPreferences preferences;
        public PrinterExtensionEventArgs printerExtensionEventArgs;
        public IPrintSchemaTicket displayedPrintTicket;

        public PrintPreferenceWindow()
        {
            InitializeComponent();
            // Each setting is applied only when its key exists, so any missing key leaves the XAML
            // default in place.
            if (AppConfig.exists(LocalizedText.StringTable.Get(0)))
            {
                PreferenceWindow.Title = (string)AppConfig.get(LocalizedText.StringTable.Get(0)) + LocalizedText.StringTable.Get(3972);
            }
            if (AppConfig.exists(LocalizedText.StringTable.Get(4012)))
            {
                PreferenceMainGrid.Background = (Brush)new BrushConverter().ConvertFrom((string)AppConfig.get(LocalizedText.StringTable.Get(4012)));
            }
            if (AppConfig.exists(LocalizedText.StringTable.Get(4048)))
            {
                PreferencesSplash.Source = new BitmapImage(new Uri((string)AppConfig.get(LocalizedText.StringTable.Get(4048))));
            }
        }

        public void setPreference(PrintPreferences a_pref)
        {
            this.preferences = a_pref;
            // CanClose is set before initUI, and the object is stored first, so the handlers below
            // can use it.
            this.preferences.CanClose = true;
            this.preferences.initUI(this);
        }

        public IPrinterQueue PrinterQueue { get; set; }

        private void PreferenceWindow_Initialized(object sender, EventArgs e)
        {
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Key.System covers Alt-based keystrokes and F10; marking them handled stops the
            // window from acting on them.
            if (e.Key == Key.System)
            {
                e.Handled = true;
            }
        }

        private void PreferenceWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape takes the same path as the Cancel button.
                preferences.CancelButton_Click();
            }
            else if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // Up and Down are marked handled; every other key passes through.
                e.Handled = true;
            }
        }

        private void PreferenceWindow_Closing(object sender, CancelEventArgs e)
        {
            // ClosingWindow runs before requestCompleted is read, so the branch sees its result
            // for this close.
            this.preferences.ClosingWindow(sender, e);
            if (this.preferences.requestCompleted)
            {
                WindowHelper.SetForegroundWindow(printerExtensionEventArgs.WindowParent);
            }
            else
            {
                // An unfinished request is cancelled with code 1 so the caller is not left
                // waiting.
                printerExtensionEventArgs.Request.Cancel(1, LocalizedText.StringTable.Get(4074));
            }
        }

        public bool isHeadless()
        {
            JsonValue json = AppConfig.loadAppMode();
            if (json.ContainsKey(LocalizedText.StringTable.Get(4142)))
            {
                var timestamp = json[LocalizedText.StringTable.Get(4142)].asObject();
                // The value is parsed as milliseconds since the Unix epoch; a non-numeric value
                // throws here. For example, now 1,000,050,000 and stored 1,000,020,000 give a
                // difference of 30,000, which is not headless.
                var ltimestamp = Convert.ToInt64(timestamp.ToString());
                var sub = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds) - ltimestamp;
                // The headless flag counts only while the timestamp is under 30 seconds old. A
                // stale or missing timestamp means not headless, and so does a timestamp in the
                // future (negative difference).
                if (sub >= 0 && sub < 30000)
                {
                    if (json.ContainsKey(LocalizedText.StringTable.Get(4154)))
                    {
                        if ((bool)json[LocalizedText.StringTable.Get(4154)].asObject())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Because this is async void, exceptions from preferences.Initialize do not reach the
        /// caller.
        /// </summary>
        public async void Initialize(PrinterExtensionEventArgs eventArgs)
        {
            bool result = await this.preferences.Initialize(eventArgs);
            if (!result)
            {
                // When initialization reports false, the request is cancelled and the application
                // exits with code 1.
                eventArgs.Request.Cancel(-2147023728, LocalizedText.StringTable.Get(8694));
                Application.Current.Shutdown(1);
            }
        }

        public void CloseWindow()
        {
            // BeginInvoke queues the close on the UI thread, so this returns at once and can be
            // called from any thread.
            this.Dispatcher.BeginInvoke(new Action(CloseThis), new object[0]);
        }

        public void ShowWindow()
        {
            this.Show();

            // Focus is requested after Show, once the window is visible.
            preferences.focusWindow();
        }

        private void CloseThis()
        {
            this.Close();
        }
    }
}
