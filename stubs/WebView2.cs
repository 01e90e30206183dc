// Заглушка элемента WebView2 (среда выполнения WebView2 есть только под Windows).
// Не рисует HTML, не выполняет скрипты и ничего не берёт из сети: показывает
// ответ обработчика WebResourceRequested (код и тело) простым текстом.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, object options)
        {
            // The folders and options are ignored here and nothing is started. The real method
            // creates a browser environment from them.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            // This stub drops the headers argument, unlike the real response, which carries the
            // headers.
            var r = new CoreWebView2WebResourceResponse(); r.Content = content; r.StatusCode = statusCode; r.ReasonPhrase = reasonPhrase;
            return r;
        }
    }

    public class CoreWebView2WebResourceResponse { internal Stream Content; internal int StatusCode; internal string ReasonPhrase; }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        readonly List<Regex> filters = new List<Regex>();
        readonly CoreWebView2Settings settings = new CoreWebView2Settings();

        internal CoreWebView2(Control v) { view = v; }

        public CoreWebView2Settings Settings { get { return settings; } }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        // * в фильтре — любые символы
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            // The resource context is ignored, so every filter applies to all requests. The real
            // filter also matches on the context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        /// <summary>
        /// Runs synchronously, so Text is final when Navigate returns. The real Navigate returns at
        /// once and raises its events as loading proceeds.
        /// </summary>
        public void Navigate(string uri)
        {
            var n = new CoreWebView2NavigationStartingEventArgs(); n.Uri = uri;
            if (NavigationStarting != null) NavigationStarting(this, n);
            if (n.Cancel) return;
            var a = new CoreWebView2WebResourceRequestedEventArgs();
            a.Request = new CoreWebView2WebResourceRequest(); a.Request.Uri = uri;
            if (WebResourceRequested != null && filters.Exists(delegate(Regex f) { return f.IsMatch(uri); })) WebResourceRequested(this, a);
            CoreWebView2WebResourceResponse r = a.Response;
            if (r == null) { view.Text = "Нет ответа: " + uri; return; }
            using (var sr = new StreamReader(r.Content, Encoding.UTF8)) view.Text = r.StatusCode + " " + r.ReasonPhrase + "\r\n\r\n" + sr.ReadToEnd();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public WebView2() { Multiline = true; ReadOnly = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
