/* Stands in for Windows' wininet.dll, which this machine lacks: the build makes it into libwininet.so,
   which Mono loads for DllImport("wininet.dll"). Ending the browser session counts a new one, which
   the stand-in browser (AxWebBrowser.cs) reads before each request. */
#define INTERNET_OPTION_END_BROWSER_SESSION 42

static int session = 0;

int InternetSetOption(void *hInternet, int option, void *buffer, int length) {
	if (option == INTERNET_OPTION_END_BROWSER_SESSION) {session++;}
	return 1;
}

int BrowserSession(void) {return session;}
