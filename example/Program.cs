namespace Syvetix.InternetFilers.Example {
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Puts an InternetExplorer on a Form, navigates to the URL in the first argument, prints what
	/// it reads of the page and closes.
	/// </summary>
	public class Program {
		[STAThread]
		public static void Main(string[] args) {
			Form form = new Form();
			InternetExplorer ie = new InternetExplorer();
			form.Controls.Add(ie);
			form.Show();
			ie.Navigate(args[0]);
			Console.WriteLine("Title: {0}", ie.Title);
			Console.WriteLine("URL: {0}", ie.URL);
			Console.WriteLine("BaseURL: {0}", ie.BaseURL);
			Console.WriteLine("ViewState: {0}", ie.GetViewState(false));
			form.Close();
		}
	}
}
