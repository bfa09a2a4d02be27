/*
 * Runs xUnit tests of InternetExplorer against a small HTTP server on loopback that answers each
 * request with one page echoing the request's method, Referer, content type, cookies and body. The
 * static field initializer starts the server once for the class, and a background thread answers
 * it, while each test gets its own InternetExplorer. Assertions read those echoed values back
 * through the page's HTML, title or URL to show what the browser sent. The page also holds two
 * forms and a hidden __VIEWSTATE input for the button and view-state tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Syvetix.InternetFilers;
using Xunit;

public class InternetExplorerTests {
	const string Page = "<html><head><title>Echo &amp; Page</title></head><body><p>Method={0} Referer={1} Type={2} Cookie={3} Body={4}</p>"
		+ "<form action=\"login\" method=\"post\"><input name=\"user\" value=\"ann lee\"><input type=\"submit\" name=\"login\" value=\"Log in\">"
		+ "<input type=\"submit\" name=\"cancel\"></form><form action=\"popup\" target=\"_blank\"><input type=\"submit\" name=\"open\"></form>"
		+ "<input type=\"hidden\" name=\"__VIEWSTATE\" value=\"dDw+x/y=\" /></body></html>";
	/// <summary>
	/// Static, so one listener serves every test, and its prefix is known before any test runs.
	/// </summary>
	static readonly string server = Serve();
	readonly InternetExplorer ie = new InternetExplorer();

	// Serves Page on a free port of 127.0.0.1, echoing what each request sent; /redirect sends on to /echo,
	// /cookie sets a session cookie.
	static string Serve() {
		string prefix = "http://127.0.0.1:" + FreePort() + "/";
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		// The thread is a background one so it doesn't keep the test process alive, and it answers
		// requests one at a time.
		new Thread(() => {while (true) {Answer(listener.GetContext());}}) {IsBackground = true}.Start();
		return prefix;
	}
	// A port of 127.0.0.1 that nothing listens on now.
	static int FreePort() {
		// Port 0 lets the system pick a free port, and stopping the probe releases it for the
		// listener or, in the second Navigate test, leaves it with nothing listening.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}
	static void Answer(HttpListenerContext context) {
		HttpListenerRequest request = context.Request;
		// Redirect sends a 302 to /echo, so a navigation to /redirect ends on /echo, as the first
		// test checks through ie.URL.
		if (request.Url.AbsolutePath == "/redirect") {context.Response.Redirect(server + "echo");}
		else {
			if (request.Url.AbsolutePath == "/cookie") {context.Response.AppendHeader("Set-Cookie", "sid=42; path=/");}
			string body = new StreamReader(request.InputStream).ReadToEnd();
			// A header that wasn't sent formats as empty, so a plain GET shows "Referer= Type=
			// Cookie= Body=<".
			byte[] page = Encoding.UTF8.GetBytes(string.Format(Page, request.HttpMethod, request.Headers["Referer"], request.ContentType, request.Headers["Cookie"], body));
			context.Response.OutputStream.Write(page, 0, page.Length);
		}
		context.Response.Close();
	}

	[Fact]
	public void NavigateFollowsRedirectAndReadsThePage() {
		ie.Navigate(server + "redirect", "echo & PAGE");
		Assert.Equal(server + "echo", ie.URL);
		// BaseURL is the URL cut back to its last slash: server + "echo" gives server.
		Assert.Equal(server, ie.BaseURL);
		Assert.Equal("Echo & Page", ie.Title);
		Assert.True(ie.TitleContains("echo"));
		Assert.False(ie.TitleContains("other"));
		Assert.StartsWith("<body><p>Method=GET", ie.GetDocumentHTML());
		Assert.Equal("GET", ie.GetMatch(@"Method=(\w+)", RegexOptions.None).Groups[1].Value);
	}

	[Fact]
	public void NavigateThrowsOnWrongTitleAndOnNoAnswer() {
		// The first call reaches the page but its title doesn't contain "Login"; the second gets
		// no answer at all.
		Assert.Throws<UnexpectedPageException>(() => ie.Navigate(server + "echo", "Login"));
		Assert.Throws<NavigateException>(() => ie.Navigate("http://127.0.0.1:" + FreePort() + "/"));
	}

	[Fact]
	public void PostFormDataPostsTheQueryWithTheLastPageAsReferer() {
		ie.Navigate(server + "echo");
		ie.PostFormData(server + "echo", new QueryPair[] {new QueryPair("a", "1"), new QueryPair("b", "x y")}, "Echo");
		// The Referer is the page last navigated, and the pairs are posted as written, so "x y"
		// keeps its space.
		Assert.Contains("Method=POST Referer=" + server + "echo Type=application/x-www-form-urlencoded Cookie= Body=a=1&b=x y<", ie.GetDocumentHTML());
		ie.PostFormData(server + "echo", "q=2", "Referer: http://example.test/\r\n", null);
		Assert.Contains("Method=POST Referer=http://example.test/ Type= Cookie= Body=q=2<", ie.GetDocumentHTML());
	}

	[Fact]
	public void GetQueryStringSkipsUnnamedPairs() {
		// A null pair and a pair whose name is only a space are both dropped; no pairs at all, or
		// a null array, gives null.
		Assert.Equal("a=1&b=2", ie.GetQueryString(new QueryPair[] {null, new QueryPair(" ", "x"), new QueryPair("a", "1"), new QueryPair("b", "2")}));
		Assert.Null(ie.GetQueryString(new QueryPair[0]));
		Assert.Null(ie.GetQueryString(null));
	}

	[Fact]
	public void GetViewStateReadsTheHiddenInput() {
		// With no page loaded yet there is no view state to read.
		Assert.Null(ie.GetViewState(false));
		Assert.Equal("dDw+x/y=", ie.GetViewState(server + "echo", "Echo"));
		// Passing true encodes the value for a URL: "+" becomes %2B, while "/" and "=" stay as
		// they are.
		Assert.Equal("dDw%2Bx/y=", ie.GetViewState(true));
		Assert.Equal("dDw%2Bx/y=", ie.GetViewState(server + "echo", null, true));
	}

	[Fact]
	public void NavigateRaisesEventsUntilTheirHandlersAreRemoved() {
		int loading = 0, navigated = 0, completed = 0;
		InternetExplorer.LoadingEvent onLoading = sender => loading++;
		AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler onNavigated = (sender, e) => navigated++;
		AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler onCompleted = (sender, e) => completed++;
		ie.Loading += onLoading;
		ie.NavigateComplete2 += onNavigated;
		ie.DocumentComplete += onCompleted;
		ie.Navigate(server + "echo");
		Assert.True(loading > 0);
		// One navigation raises the stub's two events once each, while Loading may fire more than
		// once while the control waits.
		Assert.Equal(new int[] {1, 1}, new int[] {navigated, completed});
		Assert.True(ie.Loaded);
		ie.Loading -= onLoading;
		ie.NavigateComplete2 -= onNavigated;
		ie.DocumentComplete -= onCompleted;
		loading = 0;
		ie.Navigate(server + "echo");
		// After the handlers are removed, a second navigation leaves navigated and completed at 1
		// and loading at 0.
		Assert.Equal(new int[] {0, 1, 1}, new int[] {loading, navigated, completed});
	}

	[Fact]
	public void ClickButtonSubmitsItsForm() {
		ie.Navigate(server + "echo");
		ie.ClickButton("login");
		Assert.Equal(server + "login", ie.URL);
		// The action "login" resolves against /echo to server + "login"; UrlEncode turns spaces
		// into "+", and the other submit button, cancel, is left out.
		Assert.Contains("Method=POST Referer= Type=application/x-www-form-urlencoded Cookie= Body=user=ann+lee&login=Log+in<", ie.GetDocumentHTML());
	}

	[Fact]
	public void ClickButtonTellsOfAndBlocksANewWindow() {
		int opened = 0;
		ie.NewWindow += (sender, e) => opened++;
		ie.Navigate(server + "echo");
		// The "open" form targets _blank, so the stub raises NewWindow2; the unchanged URL shows
		// that the new window was cancelled.
		ie.ClickButton("open");
		Assert.Equal(1, opened);
		Assert.Equal(server + "echo", ie.URL);
	}

	[Fact]
	public void ExecuteScriptRunsJavaScriptAndWrapsFailures() {
		ie.Navigate(server + "echo");
		ie.ExecuteScript("document.title = 'x'", null);
		// With a null language the script leaves Title unchanged.
		Assert.Equal("Echo & Page", ie.Title);
		ie.ExecuteScript("document.title = document.title + ' Two'", "jscript");
		Assert.Equal("Echo & Page Two", ie.Title);
		// The stub throws NotSupportedException for VBScript, which ExecuteScript wraps in a
		// ScriptException.
		Assert.IsType<NotSupportedException>(Assert.Throws<ScriptException>(() => ie.ExecuteScript("MsgBox 1", "VBScript")).InnerException);
		Assert.Throws<ScriptException>(() => ie.ExecuteScript("document.title = (", "JavaScript"));
	}

	[Fact]
	public void KillSessionDropsTheSessionCookies() {
		ie.Navigate(server + "cookie");
		ie.Navigate(server + "echo");
		// The sid cookie set by /cookie goes back on the next request; after KillSession the new
		// session starts with no cookies.
		Assert.Contains("Cookie=sid=42 ", ie.GetDocumentHTML());
		ie.KillSession();
		ie.Navigate(server + "echo");
		Assert.Contains("Cookie= ", ie.GetDocumentHTML());
	}
}
