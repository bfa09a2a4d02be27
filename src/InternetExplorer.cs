namespace Syvetix.InternetFilers {
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Security.Cryptography.X509Certificates;
	using System.Windows.Forms;

	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Text;
	using System.Text.RegularExpressions;

	using AxSHDocVw;
	using SHDocVw;

	using mshtml;

	/// <summary>
	/// Summary description for InternetExplorer.
	/// </summary>
	public class InternetExplorer : System.Windows.Forms.UserControl {
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public delegate void LoadingEvent(object sender);
		private AxSHDocVw.AxWebBrowser ie;
		private AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler documentCompleteHandler;
		private AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler navigateComplete2Handler;
		private AxSHDocVw.DWebBrowserEvents2_NewWindow2EventHandler newWindowHandler;
		private bool loaded = false;
		private InternetExplorer.LoadingEvent loadingHandler;		//defines a private event to invoke our own functions, even if not loaded
		private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

		[DllImport("wininet.dll", EntryPoint = "InternetSetOption", CharSet=CharSet.Auto)]
		public static extern int InternetSetOption(IntPtr hInternet, Int32 Option, [In, Out] byte[] buffer, Int32 BufferLength);

		public bool Loaded {
			get {return loaded;}
			set {loaded = value;}
		}

		public InternetExplorer() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// The WebBrowser ActiveX control needs a single-threaded apartment.
			// Mono refuses it on a thread that has already started; the control works without it there.
			try {Thread.CurrentThread.ApartmentState = ApartmentState.STA;}
			catch (ThreadStateException) {}
		}

		public string GetQueryString(QueryPair[] pairs) {
			if (pairs == null || pairs.Length == 0) {return null;}
			string query = string.Empty;
			for (int i = 0; i < pairs.Length; i++) {
				QueryPair qp = pairs[i];
				if (qp == null || qp.Name == null || qp.Name.Trim() == string.Empty) {continue;}
				else {
					// Names and values go out as given, with no URL encoding. For example,
					// ("a","1") and ("b","2") give "a=1&b=2". A null or empty array gives null,
					// and all pairs skipped gives an empty string.
					if (query != string.Empty) {query += "&";}
					query += string.Format("{0}={1}", qp.Name, qp.Value);
				}
			}
			return query;
		}

		public string URL {
			get {
				if (Document == null || Document.location == null) {return null;}
				return Document.location.href;
			}
		}

		public string BaseURL {
			get {
				if (URL == null) {return null;}
				int pos = URL.LastIndexOf("/");
				if (pos != -1) {return URL.Substring(0, pos + 1);}
				else {return URL;}
			}
		}
		
		public bool TitleContains(string text) {
			if (Title == null) {return false;}																		//page is untitled
			else if (text == null || text.Trim() == string.Empty) {return Title.Trim() == string.Empty;}			//page has no text to check for
			// Case-insensitive substring match.
			return (Title.ToUpper().IndexOf(text.ToUpper()) != -1);
		}

		public event AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete {
			add {
				documentCompleteHandler += value;
			}
			
			remove {
				documentCompleteHandler -= value;
			}
		}
		public event AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2 {
			add {
				navigateComplete2Handler += value;
			}
			
			remove {
				navigateComplete2Handler -= value;
			}
		}
		public event AxSHDocVw.DWebBrowserEvents2_NewWindow2EventHandler NewWindow {
			add {
				newWindowHandler += value;
			}
			remove {
				newWindowHandler -= value;
			}
		}
		public event LoadingEvent Loading {
			add {				
				loadingHandler += value;
			}

			remove {
				loadingHandler -= value;
			}
		}

		private void navigate(string url, string query, string header, string title) {
			if (url == null) {throw new ArgumentNullException("url", "Unable to navigate to a null-referenced URL.");}
			
			//build our post parameters
			object data = null;
			if (query != null && query.Trim() != string.Empty) {
				// Non-empty data makes the browser send a POST; null data gives a GET.
				data = Encoding.ASCII.GetBytes(query);
			}

			//build our headers
			if (header == null || header.ToLower().IndexOf("referer:") == -1) {
				if (URL != null) {
					header = string.Format("{0}\r\nReferer: {1}\r\n", header == null ? null : header.Trim(), URL);
				}
			}
			object headers = header;
			// Cleared before navigating so the wait below does not stop on the flag left over from
			// the previous page.
			loaded = false;

			//navigate to our URL
			try {
				object noValue = null;
				ie.Navigate(url, ref noValue, ref noValue, ref data, ref headers);
			}
			catch (Exception ex) {
				throw new NavigateException(string.Format("An error occurred navigating to the following URL: {0}.", url), ex);
			}

			// Waits until DocumentComplete sets the flag, pumping messages so browser events can run
			// on this thread; the control's ready state may still read complete from the previous page.
			// Loading subscribers are raised on every pass, about every 10 ms, for as long as the
			// page loads.
			while (!loaded) {
				Application.DoEvents();
				Thread.Sleep(10);
				if (loadingHandler != null) {loadingHandler(this);}
			}	//Loading event hook built in.

			//a race condition could exist where the control isn't notified of the docComplete event in time
			if (!this.Loaded) {
				Application.DoEvents();
				Thread.Sleep(1000);
				Application.DoEvents();
				if (documentCompleteHandler != null) {documentCompleteHandler(this, null);}
			}

			//treat title as a header instead of a page in a book
			if (title != null && title.Trim() != string.Empty) {
				// Case-insensitive substring test of the trimmed expected title against the page
				// title.
				if (Title == null || Title.ToUpper().IndexOf(title.Trim().ToUpper()) == -1) {
					throw new UnexpectedPageException(string.Format("An error occurred navigating to the following URL: {0}.  The title of the page is {1} when {2} was expected.", url, Title, title));
				}
			}
		}

		public void Navigate(string url, string title) {
			//navigates our browser to the specified URL, with a given page title in the <head></head> tags.
			//title is optional, null for no title check
			navigate(url, null, null, title);
		}
		public void Navigate(string url) {
			navigate(url, null, null, null);
		}

		//form posting function (myPost), replaces the window.document.open() problem, with summarily throws a permissioning error
		public void PostFormData(string url, QueryPair[] pairs, string title) {
			navigate(url, GetQueryString(pairs), "Content-Type: application/x-www-form-urlencoded\r\n", title);
		}
		public void PostFormData(string url, string query, string header, string title) {
			navigate(url, query, header, title);
		}

		public string GetViewState(string url, string title, bool escape) {
			// A null url reads from the page already loaded.
			if (url != null) {Navigate(url, title);}
			if (Document == null) {return null;}
			IHTMLElementCollection col = (IHTMLElementCollection)Document.all.tags("input");
			if (col == null || col.length == 0) {return null;}

			string viewState = null;
			foreach (IHTMLElement element in col) {
				string name = (string)element.getAttribute("name", 0);
				// Takes the first input, in document order, whose name contains __VIEWSTATE in any
				// case.
				if (name != null && name.ToUpper().IndexOf("__VIEWSTATE") != -1) {
					viewState = (string)element.getAttribute("value", 0);
					break;
				}
			}
			if (viewState != null) {
				if (escape == true) {
					// Only '+' is escaped, so it is not read back as a space when posted
					// form-encoded. Other characters are left as they are.
					viewState = viewState.Replace("+", "%2B");
				}
			}
			return viewState;
		}
		public string GetViewState(string url, string title) {
			return this.GetViewState(url, title, false);
		}
		public string GetViewState(bool escape) {
			return this.GetViewState(null, null, escape);
		}

		public System.Text.RegularExpressions.Match GetMatch(string regex, RegexOptions options) {
			// A null or blank pattern gives Match.Empty without touching the document.
			if (regex == null || regex.Trim() == string.Empty) {return Match.Empty;}
			return Regex.Match(Document.body.outerHTML, regex, options);
		}

		public string GetDocumentHTML() {
			if (Document == null) {return null;}
			return Document.body.outerHTML;
		}

		public IHTMLDocument2 Document {
			get {
				if (ie.Document != null) {return (IHTMLDocument2)ie.Document;}
				else {return null;}
			}
		}

		public string Title {
			get {
				if (Document != null) {return Document.title;}
				return null;
			}
		}

		//allows our scripts to call JS and VBS functions
		public void ExecuteScript(string script, string language) {
			if (script == null || language == null || script.Trim() == string.Empty || language.Trim() == string.Empty) {return;}
			if (Document != null && Document.parentWindow != null) {
				try {
					Document.parentWindow.execScript(script, language);
				}
				catch (Exception ex) {
					throw new ScriptException("An error occurred executing the following script (" + language.Trim() + "): " + script.Trim() + ".", ex);
				}
			}
		}

		public void ClickButton(string btnName){
			loaded = false;
			IHTMLElementCollection col = Document.all;
			HTMLInputElementClass button = (HTMLInputElementClass) col.item(btnName, "");
			button.click();			
			// Polls every 500 ms until DocumentComplete sets this flag or the browser is no longer
			// busy.
			while (!loaded){
				Application.DoEvents();
				Thread.Sleep(500);
				if (!ie.Busy){
					loaded = true;
				}
			}
		}

		public void KillSession() {
			// Feed the end session option along with null and 0 for the buffer. 
			// The end session option forces IE to drop all of it's current
			// settings and restart.
			try {InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, null, 0);}
			catch (Exception) {}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		[STAThread]
		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(InternetExplorer));
			this.ie = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(this.ie)).BeginInit();
			this.SuspendLayout();
			// 
			// ie
			// 
			this.ie.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.ie.Enabled = true;
			this.ie.Location = new System.Drawing.Point(8, 8);
			this.ie.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("ie.OcxState")));
			this.ie.Size = new System.Drawing.Size(216, 216);
			this.ie.TabIndex = 0;
			this.ie.DocumentComplete += new AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.ie_DocumentComplete);
			this.ie.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.ie_NavigateComplete2);
			this.ie.NewWindow2 += new AxSHDocVw.DWebBrowserEvents2_NewWindow2EventHandler(this.ie_NewWindow2);
			this.ie.NewWindow2 += new AxSHDocVw.DWebBrowserEvents2_NewWindow2EventHandler(this.ie_BlockNewWindow);
			// 
			// InternetExplorer
			// 
			this.Controls.Add(this.ie);
			this.Name = "InternetExplorer";
			this.Size = new System.Drawing.Size(232, 232);
			((System.ComponentModel.ISupportInitialize)(this.ie)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
		
		private void ie_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e) {
			// Subscribers always receive null event args here.
			if (navigateComplete2Handler != null) {navigateComplete2Handler(this, null);}
		}
		private void ie_DocumentComplete(object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e) {
			loaded = true;
			if (documentCompleteHandler != null) {documentCompleteHandler(sender, e);}
		}
		private void ie_NewWindow2(object sender, AxSHDocVw.DWebBrowserEvents2_NewWindow2Event e) {
			if (newWindowHandler != null) {newWindowHandler(sender, e);}
		}
		private void ie_BlockNewWindow(object sender, AxSHDocVw.DWebBrowserEvents2_NewWindow2Event e) {
			//this event blocks popups while within the browser
			e.cancel = true;
		}
	}

	public class QueryPair {
		//simple QueryPair construct for organizing name/value pairs for posting to a remote URL
		public string Name = null;
		public string Value = null;
		public QueryPair(string name, string sval) {
			Name = name;
			Value = sval;
		}
	}

	[Serializable()]
	public class NavigateException : Exception {
			//constructor
			public NavigateException(string message, Exception inner) : base(message, inner) {}
	}
	[Serializable()]
	public class UnexpectedPageException : Exception {
			//constructor
			public UnexpectedPageException(string message) : base(message) {}
	}
	[Serializable()]
	public class NoIDException : Exception {
			//constructor
			public NoIDException(string message) : base(message) {}
	}
	[Serializable()]
	public class ScriptException : Exception {
			//constructor
			public ScriptException(string message, Exception inner) : base(message, inner) {}
	}
	[Serializable()]
	public class PageFormatException : Exception {
			//constructor
			public PageFormatException(string message) : base(message) {}
	}
}
