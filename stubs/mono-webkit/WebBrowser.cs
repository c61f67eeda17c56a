// Stand-in for a browser engine (a renderer), which this machine lacks. Mono's WinForms WebBrowser
// loads the assembly "mono-webkit" and creates Mono.WebKit.WebBrowser when MONO_BROWSER_ENGINE=webkit
// (TaobaoWebBrowser sets it). Pages are fetched over HTTP, through the proxy setting of the host's
// App.config and with one cookie store for the process, and their HTML is parsed by AngleSharp. The
// load events are raised synchronously inside Go/Reload. Members nothing here needs throw
// NotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using AngleSharp.Html.Parser;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private static readonly CookieContainer Cookies = new CookieContainer();
        private Document document;
        private string address;

        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;

        IDocument IWebBrowser.Document { get { return document; } }
        INavigation IWebBrowser.Navigation { get { return this; } }
        /// <summary>
        /// Load only returns true and draws nothing into the window handle, where a real engine
        /// would render into it; Shutdown, focus, activation and resize below are no-ops for the
        /// same reason.
        /// </summary>
        bool IWebBrowser.Load(IntPtr handle, int width, int height) { return true; }
        void IWebBrowser.Shutdown() { }
        void IWebBrowser.FocusIn(FocusOption focus) { }
        void IWebBrowser.FocusOut() { }
        void IWebBrowser.Activate() { }
        void IWebBrowser.Deactivate() { }
        void IWebBrowser.Resize(int width, int height) { }

        void INavigation.Go(string url)
        {
            Open(url);
        }

        /// <summary>
        /// The ReloadOption is ignored. Every reload fetches the page again over HTTP, whatever
        /// cache behaviour the option asks a real engine for.
        /// </summary>
        void INavigation.Reload(ReloadOption option)
        {
            if (address != null) Open(address);
        }

        private void Open(string url)
        {
            string uri = new Uri(url).AbsoluteUri;
            document = null;
            // All four load events fire on the caller's thread before Go or Reload returns, and
            // ProgressChanged fires once at 100 of 100. A real engine loads asynchronously and
            // reports progress as data arrives, so handlers that rely on Go having returned first
            // behave differently here.
            if (LoadStarted != null) LoadStarted(this, new LoadStartedEventArgs(uri, ""));
            string html = "";
            try
            {
                html = Fetch(ref uri);
            }
            catch (WebException)
            {
                // An address that does not answer shows an empty page, as a browser shows its error page.
            }
            address = uri;
            if (LoadCommited != null) LoadCommited(this, new LoadCommitedEventArgs(uri));
            if (ProgressChanged != null) ProgressChanged(this, new ProgressChangedEventArgs(100, 100));
            // AngleSharp only parses the HTML here: no script in the page is run and no
            // subresource (image, stylesheet, frame) is fetched. A real engine does both, so
            // content a page builds with script never appears in this document.
            document = new Document(new HtmlParser().ParseDocument(html), uri);
            if (LoadFinished != null) LoadFinished(this, new LoadFinishedEventArgs(uri));
        }

        /// <summary>GET uri, following redirects (uri ends as the last address), decoded in the charset the response names.</summary>
        private static string Fetch(ref string uri)
        {
            for (int hops = 0; ; hops++)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                request.CookieContainer = Cookies;
                request.Timeout = 30000;
                using (HttpWebResponse response = Response(request))
                {
                    string location = response.Headers["Location"];
                    if ((int)response.StatusCode / 100 == 3 && location != null && hops < 10)
                    {
                        uri = new Uri(new Uri(uri), location).AbsoluteUri;
                        continue;
                    }
                    byte[] data;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(ms);
                        data = ms.ToArray();
                    }
                    string type = response.ContentType ?? "";
                    int at = type.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                    // The charset comes only from the Content-Type header, and UTF-8 is used when
                    // it names none. A page whose encoding is declared only in a meta tag is
                    // therefore decoded as UTF-8, where a real browser would honour the meta tag.
                    Encoding encoding = at < 0 ? Encoding.UTF8 : Encoding.GetEncoding(type.Substring(at + 8).Trim().Trim('"'));
                    return encoding.GetString(data);
                }
            }
        }

        private static HttpWebResponse Response(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response == null) throw;
                return (HttpWebResponse)e.Response;
            }
        }

        bool IWebBrowser.Initialized { get { throw new NotSupportedException(); } }
        IWindow IWebBrowser.Window { get { throw new NotSupportedException(); } }
        bool IWebBrowser.Offline { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Handlers attached to these events are discarded and never called. A real engine raises
        /// them on user input, alerts, status and security changes, new windows and navigation
        /// requests.
        /// </summary>
        event NodeEventHandler IWebBrowser.KeyDown { add { } remove { } }
        event NodeEventHandler IWebBrowser.KeyPress { add { } remove { } }
        event NodeEventHandler IWebBrowser.KeyUp { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseClick { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseDoubleClick { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseDown { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseEnter { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseLeave { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseMove { add { } remove { } }
        event NodeEventHandler IWebBrowser.MouseUp { add { } remove { } }
        event EventHandler IWebBrowser.Focus { add { } remove { } }
        event CreateNewWindowEventHandler IWebBrowser.CreateNewWindow { add { } remove { } }
        event AlertEventHandler IWebBrowser.Alert { add { } remove { } }
        event StatusChangedEventHandler IWebBrowser.StatusChanged { add { } remove { } }
        event SecurityChangedEventHandler IWebBrowser.SecurityChanged { add { } remove { } }
        event ContextMenuEventHandler IWebBrowser.ContextMenuShown { add { } remove { } }
        event NavigationRequestedEventHandler IWebBrowser.NavigationRequested { add { } remove { } }
        void IWebBrowser.Render(byte[] data) { throw new NotSupportedException(); }
        void IWebBrowser.Render(string html) { throw new NotSupportedException(); }
        void IWebBrowser.Render(string html, string uri, string contentType) { throw new NotSupportedException(); }
        void IWebBrowser.ExecuteScript(string script) { throw new NotSupportedException(); }
        bool INavigation.CanGoBack { get { throw new NotSupportedException(); } }
        bool INavigation.CanGoForward { get { throw new NotSupportedException(); } }
        int INavigation.HistoryCount { get { throw new NotSupportedException(); } }
        bool INavigation.Back() { throw new NotSupportedException(); }
        bool INavigation.Forward() { throw new NotSupportedException(); }
        void INavigation.Home() { throw new NotSupportedException(); }
        void INavigation.Reload() { throw new NotSupportedException(); }
        void INavigation.Stop() { throw new NotSupportedException(); }
        void INavigation.Go(int index) { throw new NotSupportedException(); }
        void INavigation.Go(int index, bool relative) { throw new NotSupportedException(); }
        void INavigation.Go(string url, LoadFlags flags) { throw new NotSupportedException(); }
    }

    internal abstract class Node : INode
    {
        protected abstract AngleSharp.Dom.INode Target { get; }

        int INode.GetHashCode() { return Target.GetHashCode(); }
        bool INode.Equals(object obj) { Node other = obj as Node; return other != null && other.Target == Target; }
        IAttributeCollection INode.Attributes { get { throw new NotSupportedException(); } }
        INodeList INode.ChildNodes { get { throw new NotSupportedException(); } }
        INode INode.FirstChild { get { throw new NotSupportedException(); } }
        INode INode.LastChild { get { throw new NotSupportedException(); } }
        string INode.LocalName { get { throw new NotSupportedException(); } }
        INode INode.Next { get { throw new NotSupportedException(); } }
        IDocument INode.Owner { get { throw new NotSupportedException(); } }
        INode INode.Parent { get { throw new NotSupportedException(); } }
        INode INode.Previous { get { throw new NotSupportedException(); } }
        NodeType INode.Type { get { throw new NotSupportedException(); } }
        string INode.Value { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IntPtr INode.AccessibleObject { get { throw new NotSupportedException(); } }
        event NodeEventHandler INode.Click { add { } remove { } }
        event NodeEventHandler INode.DoubleClick { add { } remove { } }
        event NodeEventHandler INode.KeyDown { add { } remove { } }
        event NodeEventHandler INode.KeyPress { add { } remove { } }
        event NodeEventHandler INode.KeyUp { add { } remove { } }
        event NodeEventHandler INode.MouseDown { add { } remove { } }
        event NodeEventHandler INode.MouseEnter { add { } remove { } }
        event NodeEventHandler INode.MouseLeave { add { } remove { } }
        event NodeEventHandler INode.MouseMove { add { } remove { } }
        event NodeEventHandler INode.MouseOver { add { } remove { } }
        event NodeEventHandler INode.MouseUp { add { } remove { } }
        event NodeEventHandler INode.OnFocus { add { } remove { } }
        event NodeEventHandler INode.OnBlur { add { } remove { } }
        INode INode.InsertBefore(INode newChild, INode refChild) { throw new NotSupportedException(); }
        INode INode.ReplaceChild(INode newChild, INode oldChild) { throw new NotSupportedException(); }
        INode INode.RemoveChild(INode child) { throw new NotSupportedException(); }
        INode INode.AppendChild(INode child) { throw new NotSupportedException(); }
        void INode.FireEvent(string eventName) { throw new NotSupportedException(); }
        void INode.AttachEventHandler(string eventName, EventHandler handler) { throw new NotSupportedException(); }
        void INode.DetachEventHandler(string eventName, EventHandler handler) { throw new NotSupportedException(); }
        void INode.AttachEventHandler(string eventName, Delegate handler) { throw new NotSupportedException(); }
        void INode.DetachEventHandler(string eventName, Delegate handler) { throw new NotSupportedException(); }
    }

    internal sealed class Document : Node, IDocument
    {
        private readonly AngleSharp.Dom.IDocument doc;
        private readonly string url;

        public Document(AngleSharp.Dom.IDocument doc, string url)
        {
            this.doc = doc;
            this.url = url;
        }

        protected override AngleSharp.Dom.INode Target { get { return doc; } }
        IElement IDocument.Body { get { return Element.Of(doc.Body); } }
        IElement IDocument.DocumentElement { get { return Element.Of(doc.DocumentElement); } }
        string IDocument.Url { get { return url; } }
        int IDocument.GetHashCode() { return doc.GetHashCode(); }
        IElement IDocument.Active { get { throw new NotSupportedException(); } }
        string IDocument.ActiveLinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IElementCollection IDocument.Anchors { get { throw new NotSupportedException(); } }
        IElementCollection IDocument.Applets { get { throw new NotSupportedException(); } }
        string IDocument.Background { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.BackColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.Charset { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.Cookie { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IDocumentType IDocument.DocType { get { throw new NotSupportedException(); } }
        string IDocument.Domain { get { throw new NotSupportedException(); } }
        string IDocument.ForeColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IElementCollection IDocument.Forms { get { throw new NotSupportedException(); } }
        IElementCollection IDocument.Images { get { throw new NotSupportedException(); } }
        IDOMImplementation IDocument.Implementation { get { throw new NotSupportedException(); } }
        string IDocument.LinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IElementCollection IDocument.Links { get { throw new NotSupportedException(); } }
        IStylesheetList IDocument.Stylesheets { get { throw new NotSupportedException(); } }
        string IDocument.Title { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.VisitedLinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IWindow IDocument.Window { get { throw new NotSupportedException(); } }
        event EventHandler IDocument.LoadStopped { add { } remove { } }
        IAttribute IDocument.CreateAttribute(string name) { throw new NotSupportedException(); }
        IElement IDocument.CreateElement(string tagName) { throw new NotSupportedException(); }
        IElement IDocument.GetElementById(string id) { throw new NotSupportedException(); }
        IElement IDocument.GetElement(int x, int y) { throw new NotSupportedException(); }
        IElementCollection IDocument.GetElementsByTagName(string id) { throw new NotSupportedException(); }
        void IDocument.Write(string text) { throw new NotSupportedException(); }
        string IDocument.InvokeScript(string script) { throw new NotSupportedException(); }
    }

    internal sealed class Element : Node, IElement
    {
        private readonly AngleSharp.Dom.IElement element;

        private Element(AngleSharp.Dom.IElement element)
        {
            this.element = element;
        }

        public static Element Of(AngleSharp.Dom.IElement element)
        {
            return element == null ? null : new Element(element);
        }

        protected override AngleSharp.Dom.INode Target { get { return element; } }
        /// <summary>
        /// Both OuterText and InnerText return AngleSharp's TextContent. That differs from a
        /// rendering engine's innerText/outerText, which leave out script and style text and hidden
        /// elements, and which turn the layout (br, blocks) into line breaks instead of keeping the
        /// source whitespace.
        /// </summary>
        string IElement.OuterText { get { return element.TextContent; } set { throw new NotSupportedException(); } }
        string IElement.InnerText { get { return element.TextContent; } set { throw new NotSupportedException(); } }
        string IElement.InnerHTML { get { return element.InnerHtml; } set { throw new NotSupportedException(); } }
        IElementCollection IElement.All { get { return new ElementCollection(element.QuerySelectorAll("*").Select(Of).ToList()); } }
        string IElement.GetAttribute(string name) { return element.GetAttribute(name) ?? ""; }
        int IElement.GetHashCode() { return element.GetHashCode(); }
        IElementCollection IElement.Children { get { throw new NotSupportedException(); } }
        int IElement.ClientWidth { get { throw new NotSupportedException(); } }
        int IElement.ClientHeight { get { throw new NotSupportedException(); } }
        int IElement.ScrollHeight { get { throw new NotSupportedException(); } }
        int IElement.ScrollWidth { get { throw new NotSupportedException(); } }
        int IElement.ScrollLeft { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.ScrollTop { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.OffsetHeight { get { throw new NotSupportedException(); } }
        int IElement.OffsetWidth { get { throw new NotSupportedException(); } }
        int IElement.OffsetLeft { get { throw new NotSupportedException(); } }
        int IElement.OffsetTop { get { throw new NotSupportedException(); } }
        IElement IElement.OffsetParent { get { throw new NotSupportedException(); } }
        string IElement.OuterHTML { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IElement.Style { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.TabIndex { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IElement.TagName { get { throw new NotSupportedException(); } }
        bool IElement.Disabled { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        System.IO.Stream IElement.ContentStream { get { throw new NotSupportedException(); } }
        IElement IElement.AppendChild(IElement child) { throw new NotSupportedException(); }
        void IElement.Blur() { throw new NotSupportedException(); }
        void IElement.Focus() { throw new NotSupportedException(); }
        bool IElement.HasAttribute(string name) { throw new NotSupportedException(); }
        IElementCollection IElement.GetElementsByTagName(string id) { throw new NotSupportedException(); }
        void IElement.ScrollIntoView(bool alignWithTop) { throw new NotSupportedException(); }
        void IElement.SetAttribute(string name, string value) { throw new NotSupportedException(); }
    }

    internal sealed class ElementCollection : IElementCollection
    {
        private readonly List<Element> elements;

        public ElementCollection(List<Element> elements)
        {
            this.elements = elements;
        }

        IEnumerator IEnumerable.GetEnumerator() { return elements.GetEnumerator(); }
        int IElementCollection.GetHashCode() { return elements.GetHashCode(); }
        int INodeList.GetHashCode() { return elements.GetHashCode(); }
        IElement IElementCollection.this[int index] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        INode INodeList.this[int index] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        object IList.this[int index] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        bool IList.IsReadOnly { get { throw new NotSupportedException(); } }
        bool IList.IsFixedSize { get { throw new NotSupportedException(); } }
        int IList.Add(object value) { throw new NotSupportedException(); }
        bool IList.Contains(object value) { throw new NotSupportedException(); }
        void IList.Clear() { throw new NotSupportedException(); }
        int IList.IndexOf(object value) { throw new NotSupportedException(); }
        void IList.Insert(int index, object value) { throw new NotSupportedException(); }
        void IList.Remove(object value) { throw new NotSupportedException(); }
        void IList.RemoveAt(int index) { throw new NotSupportedException(); }
        int ICollection.Count { get { throw new NotSupportedException(); } }
        object ICollection.SyncRoot { get { throw new NotSupportedException(); } }
        bool ICollection.IsSynchronized { get { throw new NotSupportedException(); } }
        void ICollection.CopyTo(Array array, int index) { throw new NotSupportedException(); }
    }
}
