/*
 * Chooses one of two modes by the first command-line argument and then runs the WPF message loop.
 * In driver mode, events are handled until the app is shut down explicitly, and each
 * print-preferences event builds a new window and preferences object on the UI thread.
 */
using System;
using System.Windows;
using MELLATEC.GUI;
using Microsoft.Samples.Printing.PrinterExtension;

namespace MELLATEC
{
    /// <summary>
    /// The printer-extension app. Started with the printer driver's id it opens the printing
    /// preferences for each such event of the print system; started with a printer name it opens
    /// that printer's device settings.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] a_args)
        {
            App l_app = new App();
            Guid l_driverId;
            // Only text that parses as a Guid is taken as a driver id, and any other first
            // argument is a printer name; with no argument Main returns without running the app.
            if (a_args.Length > 0 && Guid.TryParse(a_args[0], out l_driverId))
            {
                // Keeps the app alive after its windows close, so later driver events can still
                // open windows.
                l_app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                PrinterExtensionManager l_manager = new PrinterExtensionManager();
                l_manager.OnDriverEvent += l_app.OnDriverEvent;
                // Events are enabled before the message loop starts and disabled only after Run
                // returns.
                l_manager.EnableEvents(l_driverId);
                l_app.Run();
                l_manager.DisableEvents();
            }
            else if (a_args.Length > 0)
            {
                DeviceSettingsWindow l_window = new DeviceSettingsWindow();
                DeviceSettings l_settings = new DeviceSettings();
                l_window.setDevSettings(l_settings);
                l_window.setPrinterName(a_args[0]);
                l_window.Initialize();
                l_settings.initAPP();
                l_window.ShowWindow();
                l_app.Run();
            }
        }

        private void OnDriverEvent(object a_sender, PrinterExtensionEventArgs a_args)
        {
            // Every event reason except print preferences is ignored.
            if (a_args.ReasonId != PrinterExtensionReason.PrintPreferences)
                return;
            // Dispatcher.Invoke builds the window on the app's UI thread, which WPF windows
            // require, whatever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                PrintPreferenceWindow l_window = new PrintPreferenceWindow();
                PrintPreferences l_preferences = new PrintPreferences();
                l_window.setPreference(l_preferences);
                // The preferences are initialised from the event before the window is, and both
                // take the same event arguments.
                l_preferences.initAPP(a_args);
                l_window.Initialize(a_args);
                // A window that reports itself as headless is initialised but never shown.
                if (!l_window.isHeadless())
                    l_window.ShowWindow();
            });
        }
    }
}
