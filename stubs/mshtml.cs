// Stands in for MSHTML, Internet Explorer's HTML document (mshtml), which this machine lacks: a page
// is kept as the text it was served as and read with regular expressions. It renders nothing;
// scripts run with Jint.
namespace mshtml {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Net;
	using System.Text;
	using System.Text.RegularExpressions;
	using AxSHDocVw;

	public interface IHTMLLocation {
		string href {get;}
	}
	public interface IHTMLElement {
		string outerHTML {get;}
		object getAttribute(string strAttributeName, int lFlags);
	}
	public interface IHTMLElementCollection : IEnumerable {
		int length {get;}
		object tags(object tagName);
		object item(object name, object index);
	}
	public interface IHTMLWindow2 {
		object execScript(string code, string language);
	}
	public interface IHTMLDocument2 {
		IHTMLLocation location {get;}
		string title {get; set;}
		IHTMLElement body {get;}
		IHTMLElementCollection all {get;}
		IHTMLWindow2 parentWindow {get;}
	}

	public class HTMLDocumentClass : IHTMLDocument2 {
		internal readonly AxWebBrowser browser;
		internal readonly string html;

		public HTMLDocumentClass(AxWebBrowser browser, string url, string html) {
			this.browser = browser;
			this.html = html;
			location = new HTMLLocation(url);
			Match match = Regex.Match(html, @"<title[^>]*>([\s\S]*?)</title>", RegexOptions.IgnoreCase);
			title = WebUtility.HtmlDecode(match.Groups[1].Value).Trim();
			body = new HTMLElement(Regex.Match(html, @"<body[\s\S]*</body>", RegexOptions.IgnoreCase).Value);
			List<HTMLElement> inputs = new List<HTMLElement>();
			foreach (Match input in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase)) {inputs.Add(new HTMLInputElementClass(this, input));}
			// Only input elements are collected here, while MSHTML's all holds every element of
			// the page.
			all = new HTMLElementCollection(inputs);
			parentWindow = new HTMLWindow(this);
		}

		public IHTMLLocation location {get; private set;}
		/// <summary>
		/// Setting title only stores the value: html and body keep the served title, where MSHTML
		/// would change the page's title element.
		/// </summary>
		public string title {get; set;}
		public IHTMLElement body {get; private set;}
		public IHTMLElementCollection all {get; private set;}
		public IHTMLWindow2 parentWindow {get; private set;}
	}

	public class HTMLLocation : IHTMLLocation {
		public HTMLLocation(string href) {this.href = href;}
		public string href {get; private set;}
	}

	public class HTMLElement : IHTMLElement {
		public HTMLElement(string outerHTML) {this.outerHTML = outerHTML;}
		public string outerHTML {get; private set;}

		// Reads the element's start tag; a value is HTML-decoded, an attribute with none gives "".
		public object getAttribute(string strAttributeName, int lFlags) {
			string tag = Regex.Match(outerHTML, "<[^>]*").Value;
			// lFlags is ignored and names always match without regard to case; in MSHTML a flag of
			// 1 makes the match case-sensitive.
			foreach (Match match in Regex.Matches(tag, @"\s([^\s=/>]+)(?:\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+)))?")) {
				if (string.Equals(match.Groups[1].Value, strAttributeName, StringComparison.OrdinalIgnoreCase)) {return WebUtility.HtmlDecode(match.Groups["v"].Value);}
			}
			return null;
		}
	}

	public class HTMLInputElementClass : HTMLElement {
		private readonly HTMLDocumentClass document;
		private readonly int position;

		public HTMLInputElementClass(HTMLDocumentClass document, Match tag) : base(tag.Value) {
			this.document = document;
			position = tag.Index;
		}

		// A submit input sends its form through the browser, as a browser does: to the form's action
		// by its method, with each named input of the form but the other submit buttons.
		public void click() {
			if (!IsSubmit) {return;}
			Match form = Regex.Match(document.html, @"<form\b[\s\S]*?</form>", RegexOptions.IgnoreCase);
			while (form.Success && form.Index + form.Length < position) {form = form.NextMatch();}
			if (!form.Success || form.Index > position) {return;}
			List<string> fields = new List<string>();
			foreach (HTMLInputElementClass input in document.all) {
				string name = (string)input.getAttribute("name", 0);
				if (name != null && input.position > form.Index && input.position < form.Index + form.Length && (input == this || !input.IsSubmit)) {
					fields.Add(WebUtility.UrlEncode(name) + "=" + WebUtility.UrlEncode((string)input.getAttribute("value", 0)));
				}
			}
			HTMLElement tag = new HTMLElement(form.Value);
			string url = new Uri(new Uri(document.location.href), (string)tag.getAttribute("action", 0) ?? string.Empty).AbsoluteUri;
			object flags = null, target = tag.getAttribute("target", 0), data = null, headers = null;
			if ("post".Equals((string)tag.getAttribute("method", 0), StringComparison.OrdinalIgnoreCase)) {
				data = Encoding.ASCII.GetBytes(string.Join("&", fields));
				headers = "Content-Type: application/x-www-form-urlencoded\r\n";
			}
			else {url = url.Split('?')[0] + "?" + string.Join("&", fields);}
			document.browser.Navigate(url, ref flags, ref target, ref data, ref headers);
		}

		private bool IsSubmit {
			get {return "submit".Equals((string)getAttribute("type", 0), StringComparison.OrdinalIgnoreCase);}
		}
	}

	public class HTMLElementCollection : IHTMLElementCollection {
		private readonly List<HTMLElement> elements;

		public HTMLElementCollection(List<HTMLElement> elements) {this.elements = elements;}
		public int length {get {return elements.Count;}}
		public IEnumerator GetEnumerator() {return elements.GetEnumerator();}

		// Only inputs are kept: "input" gives them all, any other tag none.
		public object tags(object tagName) {
			return new HTMLElementCollection("input".Equals(tagName as string, StringComparison.OrdinalIgnoreCase) ? elements : new List<HTMLElement>());
		}
		public object item(object name, object index) {
			// The index argument is ignored and the first element whose name or id matches is
			// returned, or null; MSHTML returns a collection when several elements share the name
			// and no index is given.
			return elements.Find(delegate(HTMLElement element) {return name.Equals(element.getAttribute("name", 0)) || name.Equals(element.getAttribute("id", 0));});
		}
	}

	public class HTMLWindow : IHTMLWindow2 {
		private readonly HTMLDocumentClass document;

		public HTMLWindow(HTMLDocumentClass document) {this.document = document;}

		// Runs JavaScript with Jint, the page's document bound as document; there is no VBScript here.
		public object execScript(string code, string language) {
			if (!Regex.IsMatch(language, "^(JavaScript|JScript)$", RegexOptions.IgnoreCase)) {throw new NotSupportedException(language + " is not supported here.");}
			new Jint.Engine().SetValue("document", document).Execute(code);
			return null;
		}
	}
}
