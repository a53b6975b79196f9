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

        public string SessionId { get; private set; }

        public UrlResolver Resolver { get; private set; }

        /// <summary>
        /// While false, closing the window is refused.
        /// </summary>
        public bool CanClose { get; set; }

        public bool requestCompleted { get; set; }

        public FWWindow()
        {
            SessionId = Guid.NewGuid().ToString();
            Resolver = new UrlResolver(SessionId, "RESOLVER");
            Resolver.AddScheme(new FileResolver());
        }

        public FWWindow(System.Windows.Forms.WebBrowser a_browser, Window a_owner) : this()
        {
            initUI(a_browser, a_owner);
        }

        public void initUI(System.Windows.Forms.WebBrowser a_browser, Window a_owner)
        {
            m_browser = a_browser;
            m_owner = a_owner;
        }

        public void ClosingWindow(object sender, CancelEventArgs e)
        {
            e.Cancel = !CanClose;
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
        /// Gives the page its session (window.external.handle(request) answers a JSON-RPC request
        /// text), then loads the page of the program's runtime folder and shows it once loaded.
        /// </summary>
        public Task initRpc(string a_path)
        {
            JsonRpcEventService.ForSession(SessionId);
            string l_page = Path.Combine(a_path, "..", "runtime", (string)AppConfig.get("resourcesUri"), "index.html");
            return m_owner.Dispatcher.InvokeAsync(() =>
            {
                m_browser.ObjectForScripting = new PageBridge(SessionId);
                m_browser.DocumentCompleted += (sender, e) => setVisible(true);
                m_browser.Navigate(new Uri(Path.GetFullPath(l_page)));
            }).Task;
        }

        [ComVisible(true)]
        public class PageBridge
        {
            private string m_sessionId;

            public PageBridge(string a_sessionId)
            {
                m_sessionId = a_sessionId;
            }

            public string handle(string a_request)
            {
                return Handler.GetSessionHandler(m_sessionId).Handle(JsonValue.parse(a_request)).stringify(false);
            }
        }
    }
}
