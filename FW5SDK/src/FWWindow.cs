using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using JBusType;
using JsonRpcEvents;
using RenneRa;

namespace FW5SDK
{
    /// <summary>
    /// Hosts a page in a WebBrowser of a window and joins it to a JSON-RPC session of its own.
    /// </summary>
    public class FWWindow : Window
    {
        private System.Windows.Forms.WebBrowser m_browser;
        private Window m_owner;
        private TaskCompletionSource<bool> m_uiReady = new TaskCompletionSource<bool>();

        public string SessionId { get; private set; }

        public UrlResolver Resolver { get; private set; }

        /// <summary>
        /// While false, closing the window is refused until the request is completed.
        /// </summary>
        public bool CanClose { get; set; }

        public bool requestCompleted { get; set; }

        public FWWindow()
        {
            SessionId = Guid.NewGuid().ToString();
            Resolver = new UrlResolver(SessionId, "RESOLVER");
            Resolver.AddScheme(new FileResolver());
            JsonRpcEventService.ForSession(SessionId);
        }

        public FWWindow(System.Windows.Forms.WebBrowser a_browser, Window a_owner) : this()
        {
            initUI(a_browser, a_owner);
        }

        public void initUI(System.Windows.Forms.WebBrowser a_browser, Window a_owner)
        {
            m_browser = a_browser;
            m_owner = a_owner;
            m_uiReady.TrySetResult(true);
        }

        public void ClosingWindow(object sender, CancelEventArgs e)
        {
            e.Cancel = !(CanClose || requestCompleted);
        }

        public void focusWindow()
        {
            m_owner.Activate();
        }

        public virtual void setVisible(bool a_visible)
        {
        }

        public virtual void OkButton_Click()
        {
        }

        public virtual void CancelButton_Click()
        {
        }

        public virtual void CloseWindow()
        {
            Dispatcher.BeginInvoke((Action)(() => Close()));
        }

        /// <summary>
        /// Once initUI has run, gives the page its session (window.external.handle(request) answers
        /// a JSON-RPC request text, ok() and cancel() press the buttons), then loads the page of the
        /// program's runtime folder and shows it once loaded.
        /// </summary>
        public async Task initRpc(string a_path)
        {
            string l_page = Path.Combine(a_path, "..", "runtime", (string)AppConfig.get("resourcesUri"), "index.html");
            await m_uiReady.Task;
            await m_owner.Dispatcher.InvokeAsync(() =>
            {
                m_browser.ObjectForScripting = new PageBridge(this);
                m_browser.DocumentCompleted += (sender, e) => setVisible(true);
                m_browser.Navigate(new Uri(Path.GetFullPath(l_page)));
            });
        }

        [ComVisible(true)]
        public class PageBridge
        {
            private FWWindow m_window;

            public PageBridge(FWWindow a_window)
            {
                m_window = a_window;
            }

            public string handle(string a_request)
            {
                return Handler.GetSessionHandler(m_window.SessionId).Handle(JsonValue.parse(a_request)).stringify(false);
            }

            public void ok()
            {
                m_window.OkButton_Click();
            }

            public void cancel()
            {
                m_window.CancelButton_Click();
            }
        }
    }
}
