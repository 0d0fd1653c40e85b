// Stand-in for the browser engine, not a browser: with MONO_BROWSER_ENGINE=webkit, Mono's WebBrowser loads
// this assembly (mono-webkit) and creates Mono.WebKit.WebBrowser. Go(url) fetches the page and raises the
// load events that complete it; the fetched HTML is the document's OuterHTML. It paints nothing.
using System;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private WebClient client;
        private string html;

        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        // Events that this engine never raises.
        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;

        public void Go(string url)
        {
            html = null;
            LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, ""));
            client = new WebClient();
            client.DownloadStringCompleted += (sender, e) =>
            {
                if (e.Cancelled || e.Error != null)
                {
                    return;
                }
                html = e.Result;
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            };
            client.DownloadStringAsync(new Uri(url));
        }

        public void Go(string url, LoadFlags flags) => Go(url);
        public void Stop() => client?.CancelAsync();
        public void Shutdown() => Stop();
        public IDocument Document => html == null ? null : (IDocument)new Dom(typeof(IDocument), html).GetTransparentProxy();
        public INavigation Navigation => this;
        public bool Initialized => true;
        public bool Load(IntPtr handle, int width, int height) => true;
        public bool Offline { get; set; }
        public IWindow Window => null;
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public int HistoryCount => 0;
        public bool Back() => false;
        public bool Forward() => false;

        // Nothing to do without a real engine.
        public void Resize(int width, int height) { }
        public void Activate() { }
        public void Deactivate() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void ExecuteScript(string script) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void Go(int index) { }
        public void Go(int index, bool relative) { }
        public void Home() { }
        public void Reload() { }
        public void Reload(ReloadOption option) { }

        // The DOM: get_OuterHTML answers the fetched HTML; any other getter of an interface type answers
        // the same DOM under that type.
        private class Dom : RealProxy
        {
            private readonly string html;

            public Dom(Type type, string html) : base(type)
            {
                this.html = html;
            }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                // Only get_OuterHTML carries page content in this stub; any other call returning a
                // string or another non-interface type, such as a title or text content, answers
                // null, where a real engine's DOM would give the parsed value from the page.
                object result = call.MethodName == "get_OuterHTML" ? html
                    : type.IsInterface ? new Dom(type, html).GetTransparentProxy()
                    : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
