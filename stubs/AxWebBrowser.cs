// Stands in for Internet Explorer's WebBrowser ActiveX control (AxSHDocVw, SHDocVw), which this
// machine lacks: it loads pages with System.Net, keeps their cookies and draws nothing.
namespace SHDocVw {
	public enum tagREADYSTATE {READYSTATE_LOADING = 1, READYSTATE_COMPLETE = 4}
}

namespace AxSHDocVw {
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Net;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using mshtml;

	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object sender, DWebBrowserEvents2_DocumentCompleteEvent e);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);
	public delegate void DWebBrowserEvents2_NewWindow2EventHandler(object sender, DWebBrowserEvents2_NewWindow2Event e);
	public class DWebBrowserEvents2_DocumentCompleteEvent {}
	public class DWebBrowserEvents2_NavigateComplete2Event {}
	public class DWebBrowserEvents2_NewWindow2Event {
		public bool cancel;
	}

	public class AxWebBrowser : Control, ISupportInitialize {
		private CookieContainer cookies = new CookieContainer();
		private int session;

		// The browser session that wininet.dll's stand-in (wininet.c) counts; KillSession starts a new one.
		[DllImport("wininet.dll")]
		private static extern int BrowserSession();

		public AxHost.State OcxState {get; set;}
		public IHTMLDocument2 Document {get; private set;}
		public bool Busy {get; private set;}
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_NewWindow2EventHandler NewWindow2;

		public void BeginInit() {}
		public void EndInit() {}

		// Loads the page now and throws where it can't; the page is put in place, and the events
		// raised, when the caller next pumps messages on this control's thread.
		public void Navigate(string URL, ref object flags, ref object targetFrameName, ref object postData, ref object headers) {
			// When NewWindow2 is not cancelled the page loads into this same control, where
			// Internet Explorer would open it in a new window.
			if ("_blank".Equals(targetFrameName)) {
				DWebBrowserEvents2_NewWindow2Event e = new DWebBrowserEvents2_NewWindow2Event();
				if (NewWindow2 != null) {NewWindow2(this, e);}
				if (e.cancel) {return;}
			}
			int current = BrowserSession();
			if (session != current) {
				session = current;
				cookies = new CookieContainer();
			}
			WebRequest request = WebRequest.Create(URL);
			HttpWebRequest http = request as HttpWebRequest;
			if (http != null) {
				http.CookieContainer = cookies;
				foreach (string line in ((string)headers ?? string.Empty).Split(new string[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries)) {
					int colon = line.IndexOf(':');
					string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
					if (name.ToLower() == "referer") {http.Referer = value;}
					else if (name.ToLower() == "content-type") {http.ContentType = value;}
					else {http.Headers[name] = value;}
				}
				if (postData != null) {
					byte[] data = (byte[])postData;
					http.Method = "POST";
					using (Stream stream = http.GetRequestStream()) {stream.Write(data, 0, data.Length);}
				}
			}
			string html;
			Uri location;
			using (WebResponse response = request.GetResponse()) {
				using (StreamReader reader = new StreamReader(response.GetResponseStream())) {html = reader.ReadToEnd();}
				location = response.ResponseUri;
			}
			Busy = true;
			if (!IsHandleCreated) {CreateHandle();}
			BeginInvoke((MethodInvoker)delegate {
				Document = new HTMLDocumentClass(this, location.AbsoluteUri, html);
				Busy = false;
				if (NavigateComplete2 != null) {NavigateComplete2(this, new DWebBrowserEvents2_NavigateComplete2Event());}
				if (DocumentComplete != null) {DocumentComplete(this, new DWebBrowserEvents2_DocumentCompleteEvent());}
			});
		}
	}
}
