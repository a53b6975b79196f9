using System.Threading.Tasks;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using FWLogger;
using BiDiPrinterSdk;
using Microsoft.Samples.Printing.PrinterExtension;

namespace MELLATEC.GUI
{
    //This class implements the driver user preferences dialog
    public class PrintPreferences : FW5SDK.FWWindow
    {
        //reference to our DSDK instance
        public PrinterSdkService DriverSdk;
        //private, reference to the WPF page that contains the GUI
        private PrintPreferenceWindow m_window;
        //private, reference to the existing background.
        private Brush m_savedBackground;

        //PrintPreference constructor. Allocate a base FWWindow object
        public PrintPreferences()
        {
        }

        /// <summary>
        /// Must be called before setVisible, Initialize or any button handler, since they all
        /// dereference m_window. The grid background is captured here so hiding the preferences can
        /// restore it.
        /// </summary>
        public void initUI(PrintPreferenceWindow a_window)
        {
            base.initUI(a_window.PreferenceBrowser, a_window);
            m_window = a_window;
            m_savedBackground = m_window.PreferenceMainGrid.Background;
        }

        /// <summary>
        /// Marshals to the UI thread so callers on background tasks can toggle visibility. Showing
        /// swaps the splash for the preference grid on white; hiding reverses that.
        /// </summary>
        public override async void setVisible(bool a_visible)
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                if (a_visible)
                {
                    m_window.PreferencesSplash.Visibility = Visibility.Collapsed;
                    m_window.PreferenceGrid.Visibility = Visibility.Visible;
                    m_window.PreferenceMainGrid.Background = Brushes.White;
                }
                else
                {
                    m_window.PreferencesSplash.Visibility = Visibility.Visible;
                    m_window.PreferenceGrid.Visibility = Visibility.Collapsed;
                    m_window.PreferenceMainGrid.Background = m_savedBackground;
                }
            });
        }

        //Start the RPC connection to the driver, then construct a DSDK instance for the
        //printer queue of the given arguments, load its print ticket and initialize it.
        public void initAPP(PrinterExtensionEventArgs args)
        {
            // Both tasks are started without awaiting, so the RPC connection and the DSDK
            // construction run concurrently. DriverSdk stays null until the second task assigns
            // it.
            Task.Run(() => InitRpcAsync());
            Task.Run(async () =>
            {
                Logger.Performance("DSDKTest", "Initialize", "new DSDK Web", 221); //Just
                                                                                   //wrapping DSDK construction with Performance calls so we can clearly see DSDK
                                                                                   //run-time in the performance-log
                DriverSdk = new PrinterSdkService(this.SessionId, "printpreferences");
                DriverSdk.PrinterName = args.Queue.Name;
                // The print ticket helper must be created and loaded before initDSDK, which runs
                // after both.
                DriverSdk.m_pthelper = new PrintTicketHelper.PrintTicket(args.Ticket, this.SessionId);
                DriverSdk.m_pthelper.loadpt();

                await DriverSdk.initDSDK(args, Resolver);
                Logger.Performance("DSDKTest", "Initialize", "new DSDK", 227);
            });
        }

        public async Task<bool> Initialize(PrinterExtensionEventArgs args)
        {
            // Binds the window to this instance and hands it the event arguments that
            // OkButton_Click and CancelButton_Click later read.
            m_window.DataContext = this;
            m_window.printerExtensionEventArgs = args;
            m_window.PrinterQueue = args.Queue;
            m_window.displayedPrintTicket = args.Ticket;

            // obtain a reference to the printer properties bag
            Microsoft.Samples.Printing.PrinterExtension.Types.IPrinterPropertyBag printerPropertyBag = m_window.printerExtensionEventArgs.UserProperties;
            DeviceAppHelper deviceAppHelper = new DeviceAppHelper();
            deviceAppHelper.GetAllSupportedPrinters(printerPropertyBag);
            return true;
        }

        public override void OkButton_Click()
        {
            try
            {
                // Pending changes are committed to the helper first so the displayed ticket is
                // validated with them.
                DriverSdk.m_pthelper.Commit();
                Microsoft.Samples.Printing.PrinterExtension.Types.IPrintSchemaAsyncOperation validateAsyncOperation = m_window.displayedPrintTicket.ValidateAsync();
                validateAsyncOperation.Completed += ValidationCompleted;
                validateAsyncOperation.Start();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // No changes to submit, close the dialog
                CloseWindow();
            }
        }
        private void DragWindow(object sender, MouseEventArgs e)
        {
            DragMove();
        }
        private void ValidationCompleted(object sender, Microsoft.Samples.Printing.PrinterExtension.Types.PrintSchemaAsyncOperationEventArgs e)
        {
            // If the validation succeeds, commit the changes
            if (e.StatusHResult == 0x40001)
            {
                // Validation completes on another thread, so the commit is started on the
                // dispatcher thread.
                Dispatcher.Invoke(() =>
                {
                    Microsoft.Samples.Printing.PrinterExtension.Types.IPrintSchemaAsyncOperation operation = m_window.displayedPrintTicket.CommitAsync(e.Ticket);
                    operation.Completed += CommitCompleted;
                    operation.Start();
                });
            }
            else
            {
                // Shown on the dispatcher thread too, since its owner is this window.
                Dispatcher.Invoke(() => MessageBox.Show(this, 
                    UIStrings.INVALID_PRINT_TICKET_MSG,
                    UIStrings.INVALID_PRINT_TICKET_MSG_TITLE,
                    MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }

        private void CommitCompleted(object sender, Microsoft.Samples.Printing.PrinterExtension.Types.PrintSchemaAsyncOperationEventArgs e)
        {
            // The request is completed on the UI thread before the window closes, and
            // requestCompleted is set so the close is not treated as unfinished.
            Dispatcher.Invoke(() => m_window.printerExtensionEventArgs.Request.Complete());
            requestCompleted = true;
            CloseWindow();
        }

        public override void CancelButton_Click() 
        {
            // Cancelling reports the request with code 1 and the aborted message, then marks it
            // completed before closing.
            m_window.printerExtensionEventArgs.Request.Cancel(1, UIStrings.OPERATION_ABORTED);
            requestCompleted = true;
            CloseWindow();
        }

        public override void CloseWindow()
        {
            // Queued rather than invoked so it can be called from any thread, and so a click
            // handler finishes before both windows close.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                Close();
                m_window.CloseWindow();
            }), new object[] { });
        }

        private async Task InitRpcAsync()
        {
            await initRpc(UIConfig.GetDriverPath());
        }
    }
}
