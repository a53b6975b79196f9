/*
 * Hosts the installer UI. InstallerWindow applies an optional configured splash background and
 * image, then receives an Installer through setInstaller, which attaches it to the window's
 * InstallerView. Window.Initialize delegates to Installer.Initialize, which creates the WiX
 * resolver only when a bootstrapper engine exists and the utility client only when a driver name
 * is configured. setVisible switches between the splash and the installer grid. Closing goes
 * through the dispatcher and closes both the Installer and its host window.
 */
using FW5SDK;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FW5Installer.GUI {
    /// <summary>
    /// Interaction logic for InstallerWindow.xaml
    /// </summary>
    ///
    public partial class InstallerWindow : Window {
        public Installer InstallerCore { get; private set; }

        /// <summary>
        /// SplashBackground is parsed by BrushConverter, so it may be a colour name or a hex
        /// string. SplashImage must be an absolute URI string, because it is passed straight to
        /// Uri.
        /// </summary>
        public InstallerWindow(BootstrapperApplication a_bootstrapper) {
            InitializeComponent();

            if (AppConfig.exists("SplashBackground")) {
                var l_config = AppConfig.@get("SplashBackground");

                BrushConverter l_converter = new BrushConverter();
                var brush = (Brush)l_converter.ConvertFrom((string)l_config);

                InstallerMainGrid.Background = brush;
            }

            if (AppConfig.exists("SplashImage")) {
                var l_config = AppConfig.@get("SplashImage");

                InstallerSplash.Source = new BitmapImage(new Uri((string)l_config));
            }
        }

        /// <summary>
        /// Must run before Initialize, ShowWindow or the Closing event, since each of those
        /// dereferences InstallerCore. initUI captures the grid background at this point, so the
        /// splash brush set in the constructor is the one that hiding restores.
        /// </summary>
        public void setInstaller(Installer a_installer) {
            InstallerCore = a_installer;
            InstallerCore.initUI(this);
        }

        /// <summary>
        /// Always returns true. Any exception from InstallerCore.Initialize propagates to the
        /// awaiting caller.
        /// </summary>
        public async Task<bool> Initialize() {
            await InstallerCore.Initialize();

            return true;
        }

        private void Installer_Closing(object sender, CancelEventArgs e) {
            InstallerCore.ClosingWindow(sender, e);
        }

        private void onInitialized(object sender, EventArgs e) {

        }

        /// <summary>
        /// BeginInvoke queues Close on the UI thread and returns at once, so callers on other
        /// threads can use it, but the window may still be open when it returns.
        /// </summary>
        public void CloseWindow() {
            this.Dispatcher.BeginInvoke((Action)(() => {
                this.Close();
            }));
        }

        /// <summary>
        /// The window is shown first so that focusWindow acts on a visible window.
        /// </summary>
        public void ShowWindow() {
            this.Show();
            InstallerCore.focusWindow();
        }
    }

    public class Installer : FWWindow {
        Brush splashBackgroundColor;
        InstallerWindow m_window;

        BootstrapperApplication m_bootstrapper;
        WixInstaller m_installer;
        InstallerUtils m_utils;

        public Installer(InstallerWindow a_window, BootstrapperApplication a_bootstrapper) : base(a_window.InstallerView, a_window) {
            m_window = a_window;

            m_bootstrapper = a_bootstrapper;

            // The configured splash brush that the window set on InstallerMainGrid, which hiding the
            // page restores.
            splashBackgroundColor = m_window.InstallerMainGrid.Background;

            CanClose = true;
        }

        /// <summary>
        /// This overload leaves m_window null, so initUI must be called before setVisible or
        /// CloseWindow touch the window.
        /// </summary>
        public Installer(BootstrapperApplication a_bootstrapper) {
            m_bootstrapper = a_bootstrapper;
        }

        public void initUI(InstallerWindow a_window) {
            initUI(a_window.InstallerView, a_window);

            m_window = a_window;

            splashBackgroundColor = m_window.InstallerMainGrid.Background;

            CanClose = true;
        }

        /// <summary>
        /// Returns immediately. initRpc runs on the thread pool with the directory of the executing
        /// assembly.
        /// </summary>
        public void initAPP() {
            Task.Run(async () => {
                //RPC Connection
                string l_exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                await initRpc(l_exePath);
            });
        }

        /// <summary>
        /// Being async void, callers cannot await it. InvokeAsync marshals the visibility and
        /// background changes onto the UI thread, and the installer view is shown on white.
        /// </summary>
        public override async void setVisible(bool a_visible)
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                if (a_visible)
                {
                    m_window.InstallerSplash.Visibility = Visibility.Collapsed;
                    m_window.InstallerGrid.Visibility = Visibility.Visible;

                    m_window.InstallerMainGrid.Background = Brushes.White;
                }
                else
                {
                    m_window.InstallerSplash.Visibility = Visibility.Visible;
                    m_window.InstallerGrid.Visibility = Visibility.Collapsed;

                    m_window.InstallerMainGrid.Background = splashBackgroundColor;
                }

                return;
            });
        }

        public async Task<bool> Initialize()
        {
            // Makes this object the binding source for its own view.
            this.DataContext = this;

            //WiX GUI mode used
            if (m_bootstrapper.Engine != null) {
                //Resolver
                m_installer = new WixInstaller(m_bootstrapper, SessionId, "INSTALLER");

                //Resolver
                Resolver.AddScheme(new WiXScheme(m_installer));
            }

            //Utils PipeClient
            if (AppConfig.exists("InstallerDriverName"))
            {
                string l_driverName = (string)AppConfig.@get("InstallerDriverName");
                m_utils = new InstallerUtils(l_driverName, SessionId, "INSTALLERUTILS");
            }

            return true;
        }

        /// <summary>
        /// OK and Cancel behave identically: each marks the request completed and then closes.
        /// </summary>
        public override void OkButton_Click() {
            this.requestCompleted = true;

            CloseWindow();
        }

        public override void CancelButton_Click() {
            this.requestCompleted = true;

            CloseWindow();
        }

        /// <summary>
        /// Closes this view first, then asks the host window to close, which queues a second
        /// dispatcher call.
        /// </summary>
        public override void CloseWindow() {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.Close();
                m_window.CloseWindow();

            }));
        }
    }
}
