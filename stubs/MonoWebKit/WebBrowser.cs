// Stand-in for a web page engine. Mono's WebBrowser control has no engine on Debian (no
// libgluezilla); with MONO_BROWSER_ENGINE=webkit Mono loads this assembly, mono-webkit, instead.
// It is no renderer: it loads the page over HTTP, hands out the page as the document and its body,
// paints the body's text (tags left out) on the control, and turns a click on the page into a
// LoadStarted for the page's first link, without loading it. Members that nothing calls throw
// NotSupportedException.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67 // events that this engine never raises

namespace Mono.WebKit
{
	public class WebBrowser : IWebBrowser, INavigation, IDocument, IElement
	{
		Control _control;
		string _url;
		string _body = "";

		static System.Exception N() => new NotSupportedException();

		/// <summary>
		/// Called on the UI thread with the WebBrowser control's handle; the events are raised on that thread
		/// </summary>
		public bool Load(IntPtr handle, int width, int height)
		{
			_control = Control.FromHandle(handle);
			_control.Paint += (s, e) => TextRenderer.DrawText(e.Graphics, InnerText, _control.Font, _control.ClientRectangle, Color.Black, TextFormatFlags.WordBreak);
			_control.Click += (s, e) =>
			{
				Match link = Regex.Match(_body, "<a\\s[^>]*href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
				if (link.Success)
					LoadStarted?.Invoke(this, new LoadStartedEventArgs(new Uri(new Uri(_url), WebUtility.HtmlDecode(link.Groups[1].Value)).ToString(), null));
			};
			return true;
		}

		public void Go(string url)
		{
			_control.BeginInvoke(new Action(() => LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, null))));
			Task.Run(() =>
			{
				string html;
				try
				{
					using (var client = new WebClient())
						html = client.DownloadString(url);
				}
				catch (WebException)
				{
					html = "";
				}
				_control.BeginInvoke(new Action(() =>
				{
					_url = url;
					// Only text between a body start tag and the last closing body tag is kept, so
					// a page without body tags shows nothing, unlike an HTML engine, which builds
					// an implied body around such content.
					_body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
					_control.Invalidate();
					LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
				}));
			});
		}

		public void Go(string url, LoadFlags flags) => Go(url);

		public IDocument Document => _url == null ? null : this;
		public IElement Body => this;
		public IElement DocumentElement => this;
		public string Url => _url;
		public string InnerHTML { get => _body; set => throw N(); }
		/// <summary>
		/// Tags are stripped by pattern alone, so the text of script and style elements shows up
		/// too, unlike a DOM's innerText, which leaves out text that is not rendered.
		/// </summary>
		public string InnerText { get => WebUtility.HtmlDecode(Regex.Replace(_body, "<[^>]*>", "")).Trim(); set => throw N(); }
		public INavigation Navigation => this;
		public bool Initialized => _control != null;

		public void Shutdown() { }
		public void FocusIn(FocusOption focus) { }
		public void FocusOut() { }
		public void Activate() { }
		public void Deactivate() { }
		public void Resize(int width, int height) => _control?.Invalidate();
		/// <summary>
		/// This only repaints what is held, without fetching the page again as a real engine's
		/// reload does.
		/// </summary>
		public void Reload() => _control?.Invalidate();
		public void Reload(ReloadOption option) => _control?.Invalidate();

		public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
		public event NodeEventHandler Click, DoubleClick, MouseOver, OnFocus, OnBlur;
		public event EventHandler Focus, LoadStopped;
		public event CreateNewWindowEventHandler CreateNewWindow;
		public event AlertEventHandler Alert;
		public event LoadStartedEventHandler LoadStarted;
		public event LoadCommitedEventHandler LoadCommited;
		public event ProgressChangedEventHandler ProgressChanged;
		public event LoadFinishedEventHandler LoadFinished;
		public event StatusChangedEventHandler StatusChanged;
		public event SecurityChangedEventHandler SecurityChanged;
		public event ContextMenuEventHandler ContextMenuShown;
		public event NavigationRequestedEventHandler NavigationRequested;

		public IWindow Window => throw N();
		public bool Offline { get => throw N(); set => throw N(); }
		public void Render(byte[] data) => throw N();
		public void Render(string html) => throw N();
		public void Render(string html, string uri, string contentType) => throw N();
		public void ExecuteScript(string script) => throw N();
		public bool CanGoBack => throw N();
		public bool CanGoForward => throw N();
		public int HistoryCount => throw N();
		public bool Back() => throw N();
		public bool Forward() => throw N();
		public void Home() => throw N();
		public void Stop() => throw N();
		public void Go(int index) => throw N();
		public void Go(int index, bool relative) => throw N();
		public IElement Active => throw N();
		public string ActiveLinkColor { get => throw N(); set => throw N(); }
		public IElementCollection Anchors => throw N();
		public IElementCollection Applets => throw N();
		public string Background { get => throw N(); set => throw N(); }
		public string BackColor { get => throw N(); set => throw N(); }
		public string Charset { get => throw N(); set => throw N(); }
		public string Cookie { get => throw N(); set => throw N(); }
		public IDocumentType DocType => throw N();
		public string Domain => throw N();
		public string ForeColor { get => throw N(); set => throw N(); }
		public IElementCollection Forms => throw N();
		public IElementCollection Images => throw N();
		public IDOMImplementation Implementation => throw N();
		public string LinkColor { get => throw N(); set => throw N(); }
		public IElementCollection Links => throw N();
		public IStylesheetList Stylesheets => throw N();
		public string Title { get => throw N(); set => throw N(); }
		public string VisitedLinkColor { get => throw N(); set => throw N(); }
		public IAttribute CreateAttribute(string name) => throw N();
		public IElement CreateElement(string tagName) => throw N();
		public IElement GetElementById(string id) => throw N();
		public IElement GetElement(int x, int y) => throw N();
		public IElementCollection GetElementsByTagName(string id) => throw N();
		public void Write(string text) => throw N();
		public string InvokeScript(string script) => throw N();
		public IAttributeCollection Attributes => throw N();
		public INodeList ChildNodes => throw N();
		public INode FirstChild => throw N();
		public INode LastChild => throw N();
		public string LocalName => throw N();
		public INode Next => throw N();
		public IDocument Owner => throw N();
		public INode Parent => throw N();
		public INode Previous => throw N();
		public NodeType Type => throw N();
		public string Value { get => throw N(); set => throw N(); }
		public IntPtr AccessibleObject => throw N();
		public INode InsertBefore(INode newChild, INode refChild) => throw N();
		public INode ReplaceChild(INode newChild, INode oldChild) => throw N();
		public INode RemoveChild(INode child) => throw N();
		public INode AppendChild(INode child) => throw N();
		public void FireEvent(string eventName) => throw N();
		public void AttachEventHandler(string eventName, EventHandler handler) => throw N();
		public void DetachEventHandler(string eventName, EventHandler handler) => throw N();
		public void AttachEventHandler(string eventName, Delegate handler) => throw N();
		public void DetachEventHandler(string eventName, Delegate handler) => throw N();
		public IElementCollection All => throw N();
		public IElementCollection Children => throw N();
		public int ClientWidth => throw N();
		public int ClientHeight => throw N();
		public int ScrollHeight => throw N();
		public int ScrollWidth => throw N();
		public int ScrollLeft { get => throw N(); set => throw N(); }
		public int ScrollTop { get => throw N(); set => throw N(); }
		public int OffsetHeight => throw N();
		public int OffsetWidth => throw N();
		public int OffsetLeft => throw N();
		public int OffsetTop => throw N();
		public IElement OffsetParent => throw N();
		public string OuterText { get => throw N(); set => throw N(); }
		public string OuterHTML { get => throw N(); set => throw N(); }
		public string Style { get => throw N(); set => throw N(); }
		public int TabIndex { get => throw N(); set => throw N(); }
		public string TagName => throw N();
		public bool Disabled { get => throw N(); set => throw N(); }
		public Stream ContentStream => throw N();
		public IElement AppendChild(IElement child) => throw N();
		public void Blur() => throw N();
		void IElement.Focus() => throw N();
		public bool HasAttribute(string name) => throw N();
		public string GetAttribute(string name) => throw N();
		public void ScrollIntoView(bool alignWithTop) => throw N();
		public void SetAttribute(string name, string value) => throw N();
	}
}
